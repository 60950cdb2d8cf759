/*
 * Runs the TPE device scan and the IPv6 platform scan in parallel and merges their results into
 * one device list. ScanTpeAndPlatformDevice resets the shared _tpeAndPlatformList, starts one
 * BackgroundWorker per scan, and polls the flags set by the RunWorkerCompleted handlers. Each
 * DoWork handler stores its finished list into the shared object. GetScanDevices loads the
 * supported model names, runs the scan and drops platform entries already reported by the TPE
 * scan, while CheckModelSupported decides which models FindPlatform's probes accept.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    public class ScanDeviceUCO
    {
        /// <summary>
        /// Shared by the two workers and the caller; rebuilt at the start of every scan.
        /// </summary>
        public static TpeAndPlatformList _tpeAndPlatformList;

        /// <summary>
        /// Set by the RunWorkerCompleted handlers and reset before the workers start.
        /// </summary>
        public static bool _TpeScanfinish = false;
        public static bool _PlatformScanfinish = false;

        private static readonly object _LockScan = new object();

        /// <summary>
        /// Polls once a second until both workers complete. Once both lists are non-empty, it
        /// allows 11 more polls and then returns even if a worker is still running; for example,
        /// both lists filled at 3 s gives a return near 14 s. While either list is still empty, it
        /// waits only on the flags.
        /// </summary>
        public static TpeAndPlatformList ScanTpeAndPlatformDevice()
        {
            lock (_LockScan)
            {
                _tpeAndPlatformList =new TpeAndPlatformList
                {
                    data = new TpeAndPlatformListData()
                    {
                        tpeDevices = new List<DeviceInfo>(),
                        platformDevices = new List<PlatformDevicesItem>()
                    }
                };
                Setting.logger.LogEvent("ScanTpeAndPlatformDevice Start");
                _TpeScanfinish = false;
                _PlatformScanfinish = false;

                BackgroundWorker bgwPlatformInfo = new BackgroundWorker();
                bgwPlatformInfo.DoWork += new DoWorkEventHandler(Platform_DoWork);
                bgwPlatformInfo.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Platform_RunWorkerCompleted);
                bgwPlatformInfo.RunWorkerAsync();


                BackgroundWorker bgwTpeScan = new BackgroundWorker();
                bgwTpeScan.DoWork += new DoWorkEventHandler(TPE_DoWork);
                bgwTpeScan.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TPE_RunWorkerCompleted);
                bgwTpeScan.RunWorkerAsync();


                int retryCount = 0;
                while (!_TpeScanfinish || !_PlatformScanfinish)
                {
                    Thread.Sleep(1000);
                    if (_tpeAndPlatformList.data.tpeDevices.Count != 0 && _tpeAndPlatformList.data.platformDevices.Count != 0)
                    {
                        retryCount++;
                        if (retryCount > 10)
                        {
                            break;
                        }
                    }
                }
                Console.WriteLine("Scan device List count : " + _tpeAndPlatformList.data.tpeDevices.Count);
                Setting.logger.LogEvent("Scan device List count : " + _tpeAndPlatformList.data.tpeDevices.Count);
                Console.WriteLine("Scan platform List count : " + _tpeAndPlatformList.data.platformDevices.Count);
                Setting.logger.LogEvent("Scan platform List count : " + _tpeAndPlatformList.data.platformDevices.Count);
                return _tpeAndPlatformList;
            }
		}

        public static void TPE_DoWork(object sender, DoWorkEventArgs e)
        {
            List<DeviceInfo> deviceList = new List<DeviceInfo>();
            DeviceListUCO.ScanDevices(ref deviceList, Setting.parameterForDeviceScanning.userName, Setting.parameterForDeviceScanning.password,
                Setting.parameterForDeviceScanning.timeout);

            // The list is assigned only after ScanDevices returns, so the caller's count check
            // sees zero until this worker's scan is over.
            _tpeAndPlatformList.data.tpeDevices = deviceList;
        }

        public static void Platform_DoWork(object sender, DoWorkEventArgs e)
        {
            List<PlatformDevicesItem> platformInfoList = new List<PlatformDevicesItem>();
            FindPlatform.FindIPv6Device(ref platformInfoList);

            _tpeAndPlatformList.data.platformDevices = platformInfoList;
        }

        public static void TPE_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _TpeScanfinish = true;

            System.Console.WriteLine("TPE Done now...");
            Setting.logger.LogEvent("TPE Done now...");
        }


        public static void Platform_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _PlatformScanfinish = true;

            System.Console.WriteLine("Platform Done now...");
            Setting.logger.LogEvent("Platform Done now...");
        }



        
        
        /// <summary>
        /// Builds the combined list with all TPE devices first, then each platform device converted
        /// to DeviceInfo with information "none". A platform device is left out, and also removed
        /// from the caller's platform list, when any TPE device's ipv6Address contains its
        /// bracketed address.
        /// </summary>
        public static List<DeviceInfo> GetScanDevices(ref TpeAndPlatformList tpeAndPlatformList)
        {
	        Setting.scaning = true;
            // Supported model names are flattened from the config only while the list is empty, so
            // the config is read once unless the list is cleared.
            if (Setting.supportedModelsList.Count==0)
            {
                EligibleDeviceRoot root = GetEligibleDeviceUCO.ReadConfig();
                for (int i = 0; i < root.data.models.Count; i++)
                {
                    for (int x = 0; x < root.data.models[i].modelName.Count; x++)
                    {
                        Setting.supportedModelsList.Add(root.data.models[i].modelName[x]);
                    }

                }
            }




            List<DeviceInfo> deviceList = new List<DeviceInfo> { };
            tpeAndPlatformList = ScanTpeAndPlatformDevice();
            for (int i = 0; i < tpeAndPlatformList.data.tpeDevices.Count; i++)
            {
                DeviceInfo device = tpeAndPlatformList.data.tpeDevices[i];
                deviceList.Add(device);
            }

            for (int i = 0; i < tpeAndPlatformList.data.platformDevices.Count; i++)
            {
                DeviceInfo device = new DeviceInfo
                {
                    ipv6Address = tpeAndPlatformList.data.platformDevices[i].ipv6Address,
                    ipv4Address = tpeAndPlatformList.data.platformDevices[i].ipv4Address,
                    macAddress = tpeAndPlatformList.data.platformDevices[i].macAddress,
                    modelName = tpeAndPlatformList.data.platformDevices[i].modelName,
                    serialNumber = tpeAndPlatformList.data.platformDevices[i].serialNumber,
                    firmwareVersion = tpeAndPlatformList.data.platformDevices[i].firmwareVersion,
                    information = "none"
                };
                bool same = false;
                for (int x = 0; x < tpeAndPlatformList.data.tpeDevices.Count; x++)
                {
                    if (tpeAndPlatformList.data.tpeDevices[x].ipv6Address.Contains(device.ipv6Address))
                    {
                        same = true;
                        break;
                    }
                }

                if(!same)
                    deviceList.Add(device);
                else
                {
                    Setting.logger.LogEvent(tpeAndPlatformList.data.platformDevices[i].ipv6Address+" Remove");
                    tpeAndPlatformList.data.platformDevices.RemoveAt(i);
                    // Steps back so that the element shifted into index i is not skipped.
                    i--;
                }

            }

            Setting.logger.LogEvent("GetScanDevices Done...");
            Setting.scaning = false;
            return deviceList;
        }

		/// <summary>
		/// Returns true for any model when scan-all is on. Otherwise it returns true when modelname
		/// is non-empty and contains any supported name as a substring; for example, supported
		/// "AB-12" accepts "AB-1234".
		/// </summary>
		public static bool CheckModelSupported(string modelname)
        {
			bool scanAll = CheckScanAllModel();

			bool find = false;
			if (scanAll)
				find = true;
			else
			{
				for (int i = 0; i < Setting.supportedModelsList.Count; i++)
				{
					if (modelname.Contains(Setting.supportedModelsList[i]) && modelname!=string.Empty)
					{
						find = true;
                        Setting.logger.LogEvent(modelname + " ok");
						break;
					}
				}
			}


			return find;
		}

		/// <summary>
		/// On Windows it reads the ScanAllDevices registry value and treats a missing value as
		/// false; elsewhere it uses the ScanAllDevices flag from the config file.
		/// </summary>
		public static bool CheckScanAllModel()
        {
			bool scanAll;
			if (Setting.isWindows)
			{
				object retValue = RegistryHelpers.GetRegistryValue("SOFTWARE\\SELMERIA\\ThingsProProxy", "ScanAllDevices");
				if (retValue != null)
					scanAll = Convert.ToBoolean(retValue);
				else
					scanAll = false;
			}
			else
			{
				EligibleDeviceRoot root = GetEligibleDeviceUCO.ReadConfig();
				scanAll = root.data.ScanAllDevices;
			}

			return scanAll;
		}
    }
}
