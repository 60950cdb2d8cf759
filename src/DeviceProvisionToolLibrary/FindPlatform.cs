/*
 * Discovers devices on the local IPv6 link and probes each one over SSH to fill in its model,
 * firmware, serial number and IPv4 address. FindIPv6Device drives a scan. It pings the all-nodes
 * multicast address on each interface, reads the OS neighbour table through netsh or ndp, keeps
 * the entries whose MAC matches a fixed prefix, and starts one BackgroundWorker per address. Each
 * worker runs BGW_GetPlatformInfo, adds an accepted device to _newplatformInfoList under _Lock,
 * and bumps _deviceFinishCount. GetPlatformInfo waits on that counter and returns a copy of the
 * list. These statics are reset at the start of every scan, so whole scans are serialised by
 * _LockScan.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Threading;

namespace DeviceProvisionToolLibrary
{
    public class FindPlatform
    {
        /// <summary>
        /// Number of SSH probe workers started in the current scan; GetPlatformInfo's wait loop
        /// compares it against _deviceFinishCount.
        /// </summary>
        public static int _deviceCount=0;
        /// <summary>
        /// Incremented with Interlocked once at the end of BGW_GetPlatformInfo, whether the probe
        /// succeeded or its exception was caught.
        /// </summary>
        public static int _deviceFinishCount=0;
        /// <summary>
        /// Serialises whole scans in FindIPv6Device, because each scan resets the shared static
        /// counters and result list.
        /// </summary>
        private static readonly object _LockScan = new object();
        /// <summary>
        /// Guards _newplatformInfoList, which several workers append to concurrently while
        /// GetPlatformInfo copies it.
        /// </summary>
        private static readonly object _Lock = new object();

        /// <summary>
        /// Devices accepted by the probe workers of the current scan; replaced with a new list at
        /// the start of each scan.
        /// </summary>
        private static List<PlatformDevicesItem> _newplatformInfoList = new List<PlatformDevicesItem> { };
        /// <summary>
        /// Runs one complete discovery pass. platformInfoList is passed by ref: the caller's
        /// original list is only cleared, and the variable ends up referencing the list returned by
        /// GetPlatformInfo.
        /// </summary>
        public static void FindIPv6Device(ref List<PlatformDevicesItem> platformInfoList)
        {
            lock (_LockScan)
            {
                // The SSH account is loaded from config only on first use; later scans reuse
                // whatever Setting.platformAccount holds.
                if (Setting.platformAccount == null)
                {
                    // The settings JSON's default account.
                    Setting.platformAccount = GetEligibleDeviceUCO.ReadConfig().data.platformAccount;
                }

                platformInfoList.Clear();
                _newplatformInfoList = new List<PlatformDevicesItem>();
                // The counters must be zeroed before any worker starts, or the wait loop in
                // GetPlatformInfo would compare against the previous scan's totals.
                _deviceCount = 0;
                _deviceFinishCount = 0;

                // Runs before the neighbour table is read so that devices answering the multicast
                // ping are present in it; it blocks for up to one second per interface.
                PingIPv6NetworkInterfaces();

                // The neighbour table is read twice and the longer result is kept, so entries that
                // appear between the reads are not lost; for example, reads of 3 and then 4
                // entries keep the second list.
                platformInfoList = GetIPv6RouteOutput();
                var tmp = GetIPv6RouteOutput();
                if (tmp.Count > platformInfoList.Count)
                    platformInfoList = tmp;
                Setting.logger.LogEvent("Count=" + platformInfoList.Count);

                // Blocks until every probe finishes or progress stalls, then returns only the
                // devices that passed the probe checks.
                platformInfoList = GetPlatformInfo(ref platformInfoList);
            }
           
        }

        /// <summary>
        /// Alternative neighbour lookup through the PowerShell Get-NetNeighbor cmdlet in an
        /// unrestricted runspace. It keeps entries whose link-layer address contains the
        /// upper-case, dash-separated prefix and whose State renders as "5", adding them with an
        /// empty model and firmware. Any exception is logged, and the entries already added stay in
        /// the list.
        /// </summary>
        private static void GetNetNeighbor(ref List<PlatformDevicesItem> platformInfoList)
        {
            try
            {
                InitialSessionState iss = InitialSessionState.CreateDefault();
                iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Unrestricted;
                Runspace run = RunspaceFactory.CreateRunspace(iss);
                run.Open();

                PowerShell ps = PowerShell.Create();
                ps.Runspace = run;
            

                ps.Commands.AddCommand("Get-NetNeighbor");
                foreach (PSObject result in ps.Invoke())
                {
                    if (result.Members["LinkLayerAddress"].Value.ToString().Contains("00-90-E8"))
                    {
                        if (result.Members["State"].Value.ToString()=="5")
                        { 
                            Setting.logger.LogEvent(result.Members["IPAddress"].Value.ToString());

                            DeviceProvisionToolLibrary.PlatformDevicesItem newplatformItem =new DeviceProvisionToolLibrary.PlatformDevicesItem();

                            newplatformItem.ipv6Address = result.Members["IPAddress"].Value.ToString();
                            newplatformItem.firmwareVersion = "";
                            newplatformItem.macAddress = result.Members["LinkLayerAddress"].Value.ToString();
                            newplatformItem.modelName = "";
                            Console.WriteLine("ipv6: {0}", newplatformItem.ipv6Address);
                            platformInfoList.Add(newplatformItem);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Setting.logger.LogEvent("GetNetNeighbor: {0}" + ex);
                
            }
            
        }

        /// <summary>
        /// Starts one BackgroundWorker per neighbour entry, each probing a single device, then
        /// polls once a second. The wait ends when every worker has reported finished or when 20
        /// consecutive polls see no new completion. For example, with 3 workers where one finishes
        /// after 2 s and two hang, the change at 2 s resets the timeout and the loop gives up about
        /// 20 s later. The returned list holds only the devices the workers accepted, not the input
        /// entries.
        /// </summary>
        private static List<PlatformDevicesItem> GetPlatformInfo(ref List<PlatformDevicesItem> platformInfoList)
        {
            for (int i = 0; i < platformInfoList.Count; i++)
            {
                // Incremented only on this thread, and the wait loop starts after all workers are
                // queued, so the loop compares against the final total.
                _deviceCount++;
                BackgroundWorker bgwPlatformInfo = new BackgroundWorker();
                bgwPlatformInfo.DoWork += new DoWorkEventHandler(BGW_GetPlatformInfo);
                List<object> arg = new List<object>();
                // The argument is a List<object>; BGW_GetPlatformInfo reads the device from index
                // 0.
                arg.Add(platformInfoList[i]);
                bgwPlatformInfo.RunWorkerAsync(arg);
            }

            //timeout 20s

            int timeout = 0;
            // finishCount holds the completion count from the last poll that saw progress; any
            // change resets the stall timeout.
            int finishCount = 0;
            while (_deviceFinishCount != _deviceCount && timeout < 20)
            {
                if( _deviceFinishCount== finishCount)
                {
                    timeout++;
                }

                if (_deviceFinishCount != finishCount)
                {
                    finishCount = _deviceFinishCount;
                    timeout = 0;
                }
                Thread.Sleep(1000);

            }
            // Empties the neighbour-table list before the variable is pointed at the copy of
            // accepted devices.
            platformInfoList.Clear();
            // A copy: a worker that is still running adds to the scan's own list.
            lock (_Lock) platformInfoList = new List<PlatformDevicesItem>(_newplatformInfoList);
            for (int i = 0; i < platformInfoList.Count; i++)
            {
                Setting.logger.LogEvent(platformInfoList[i].ipv6Address + " " + platformInfoList[i].modelName);
                Console.WriteLine(platformInfoList[i].modelName);
            }
                return platformInfoList;
        }

        /// <summary>
        /// Probes one device over SSH and decides whether to add it to _newplatformInfoList. A
        /// device where pversion prints " version" is logged as having TPG and skipped. A device
        /// where appman version prints "firmware" is logged as having TPE and skipped. Otherwise
        /// kversion gives the model and firmware, a second command gives the serial number, and
        /// ifconfig gives the IPv4 address that sits with the link-local one. The device is added
        /// only if CheckModelSupported accepts its model. Every path ends by incrementing
        /// _deviceFinishCount.
        /// </summary>
        public static void BGW_GetPlatformInfo(object sender, DoWorkEventArgs e)
        {
            List<object> parameters = e.Argument as List<object>;
            PlatformDevicesItem platformDevices = (PlatformDevicesItem)parameters[0];
            Console.WriteLine(platformDevices.ipv6Address);

            {
                // Connects to port 22 with the shared platform account, using the address in its
                // raw neighbour-table form, which has no brackets yet.
                SshClient sshClient = new SshClient(platformDevices.ipv6Address, 22, Setting.platformAccount.userName, Setting.platformAccount.password);
                try
                {
                    sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                    sshClient.Connect();

                    // Most commands go through this interactive shell, so the user switched by
                    // sudo su applies to them; kversion below uses RunCommand on a separate exec
                    // channel instead.
                    ShellStream shellStream = sshClient.CreateShellStream("vt-100", 80, 60, 800, 600, 1024 * 64);
                    Console.WriteLine(platformDevices.ipv6Address + " ssh connect");
                    string result = String.Empty;

                    // The password is written after a fixed 500 ms wait rather than on a detected
                    // prompt; Expect then reads for up to 2 s until a $, # or > appears.
                    shellStream.WriteLine("sudo su");
                    Thread.Sleep(500);
                    shellStream.WriteLine(Setting.platformAccount.password);
                    result=shellStream.Expect(new Regex(@"[$#>]"), new TimeSpan(0, 0, 2));



                    //TPG install?
                    bool TPGInstalled = false;
                    int retryCount = 0;
                    // Up to 5 attempts, each sending pversion and reading for up to 2 s; a match
                    // on " version" anywhere in the text read ends the loop.
                    do
                    {

                        shellStream.WriteLine("pversion");
                        Thread.Sleep(500);
                        result = shellStream.Expect(new Regex(@"([$#>:])"), new TimeSpan(0, 0, 2));

                        string strPCreg = @" version";
                        Regex regTPGInstalled = new Regex(strPCreg);
                        Match matchTPGInstalled = regTPGInstalled.Match(result);
                        if (matchTPGInstalled.Success)
                        {
                            TPGInstalled = true;
                            Debug.WriteLine(platformDevices.ipv6Address + "had installed TPG");
                            break;
                        }
                        Thread.Sleep(100);
                        retryCount++;
                    } while (retryCount < 5);


                    //check appman version
                    if (!TPGInstalled)
                    {
                        bool appmanVersionInstalled = false;
                        retryCount = 0;
                        // Up to 10 attempts looking for "firmware" in the appman version output; a
                        // match means the device is skipped as having TPE.
                        do
                        {
                            shellStream.WriteLine("appman version");
                            Thread.Sleep(500);
                            result = shellStream.Expect(new Regex(@"([$#>:])"), new TimeSpan(0, 0, 2));

                            string strPCreg = "firmware";
                            Regex regAppmanVersion = new Regex(strPCreg);
                            Match matchAppmanVersion = regAppmanVersion.Match(result);
                            if (matchAppmanVersion.Success)
                            {
                                appmanVersionInstalled = true;
                                Debug.WriteLine(platformDevices.ipv6Address + " install successed");
                                break;
                            }
                            Thread.Sleep(100);
                            retryCount++;
                        } while (retryCount < 10);


                        if (!appmanVersionInstalled)
                        {
                            //major get mac address and model name and firmware version

                            string modelName = string.Empty;
                            string serialNumber = string.Empty;
                            retryCount = 0;
                            // Retries up to 10 times until both the model line and the serial
                            // number match; if they never do, the values from the last attempt,
                            // possibly empty, are used below.
                            do
                            {
                                // RunCommand waits for kversion to exit and returns its stdout,
                                // unaffected by text buffered in the shell stream.
                                var command = sshClient.RunCommand("kversion");
                                var commandResult = command.Result;
                                // Matches text such as "ABC-12 firmware version V1.3": a run of
                                // letters, digits, spaces and punctuation, an optional "firmware
                                // ", the word "version", an optional V and a dotted number.
                                string regPattern = @"[A-Za-z0-9_ --()]* (firmware ){0,1}version V{0,1}[0-9]+.([0-9])*";

                                Regex regModelName = new Regex(regPattern);
                                Match matchModelName = regModelName.Match(commandResult);
                                if (matchModelName.Success)
                                {
                                     modelName = matchModelName.Value;
                                    
                                }
                                string regPatternsName;
                                // Model names containing "501" read the serial from the dmidecode
                                // baseboard record; other models read the serialnumber boot
                                // environment variable.
                                if (modelName.Contains("501"))
                                {
                                    shellStream.WriteLine("dmidecode -t 2 | grep \"Serial Number\"");

                                     regPatternsName = @"Serial Number: [A-Za-z0-9]*(\r\n)";
                                }
                                else
                                {
                                    shellStream.WriteLine("fw_printenv -n serialnumber");

                                     // The pattern includes the command text because the shell
                                     // stream echoes the typed line before the value, as in
                                     // "fw_printenv -n serialnumber\r\nXYZ123\r\n".
                                     regPatternsName = @"fw_printenv -n serialnumber(\r\n)[A-Za-z0-9]*(\r\n)";
                                    
                                }
                                
                                Thread.Sleep(500);
                                result = shellStream.Expect(new Regex(@"([$#>:])"), new TimeSpan(0, 0, 2));

                                Regex regSerialNumber = new Regex(regPatternsName);
                                Match matchSerialNumber = regSerialNumber.Match(result);
                                if (matchSerialNumber.Success)
                                {
                                    if (modelName.Contains("501"))
                                    {
                                        // Splitting "Serial Number: XYZ123\r\n" on spaces gives
                                        // ["Serial", "Number:", "XYZ123\r\n"], so index 2 holds
                                        // the value before the line break is removed.
                                        string[] SerialNumbers = matchSerialNumber.Value.Split(" ");
                                        if (SerialNumbers.Length != 0)
                                        {
                                            serialNumber = SerialNumbers[2].Replace("\r\n", "");
                                        }
                                    }
                                    else
                                    {
                                        // Splitting the echoed example on \r\n gives [command,
                                        // "XYZ123", ""], so index 1 is the serial number.
                                        string[] SerialNumbers = matchSerialNumber.Value.Split("\r\n");
                                        if (SerialNumbers.Length != 0)
                                        {
                                            serialNumber = SerialNumbers[1];
                                        }
                                    }
                                }


                                if (matchModelName.Success && matchSerialNumber.Success)
                                {
                                    Setting.logger.LogEvent(platformDevices.ipv6Address + " Success " + modelName + " " + serialNumber);
                                    break;
                                }

                                retryCount++;
                                Thread.Sleep(100);

                            } while (retryCount < 10);
                            // Model and firmware are taken by position from the matched line.
                            // "ABC-12 firmware version V1.3" gives model "ABC-12" and firmware
                            // "1.3", and "ABC Series firmware version V2.0" gives model "ABC
                            // Series". An empty match gives an empty model and firmware.
                            string[] modelNameArray = modelName.Split(' ');

                            platformDevices.modelName = modelNameArray[0];
                            if (modelName.Contains("Series"))
                                platformDevices.modelName = platformDevices.modelName+ " "+ modelNameArray[1];

                            platformDevices.firmwareVersion = modelNameArray[modelNameArray.Length - 1];
                            string Vpattern = "V";
                            string Vreplacement = "";
                            // Removes every "V" in the token, not just a leading one.
                            platformDevices.firmwareVersion = Regex.Replace(platformDevices.firmwareVersion, Vpattern, Vreplacement);

                            if (ScanDeviceUCO.CheckModelSupported(platformDevices.modelName))
                            {
                                //get ipv4 address

                                int getIpv4RetryCount = 0;
                                // The comparison address drops the brackets, and off Windows also
                                // the %zone suffix, so that it can be found as plain text in the
                                // device's ifconfig output.
                                string platfromAddress = platformDevices.ipv6Address.Replace("[", "").Replace("]","");
                                if(!Setting.isWindows)
                                    platfromAddress = platfromAddress.Substring(0, platfromAddress.IndexOf('%'));
                                do
                                {
                                    shellStream.WriteLine("ifconfig");

                                    result = shellStream.Expect(new Regex(@"([$#>:])"), new TimeSpan(0, 0, 5));

                                    // Each match runs from an "inet" line through the following
                                    // "inet6 <address>", roughly one interface's address block, so
                                    // the IPv4 address taken from it belongs to the interface
                                    // holding the link-local address.
                                    string strPattern1 = @"inet[a-z0-9 .(\r\n)]*inet6 [a-z0-9:]*";
                                    MatchCollection matchCollection = Regex.Matches(result, strPattern1);
                                    foreach (Match match in matchCollection)
                                    {
                                        string strMatch = match.Value;

                                        if (!strMatch.Contains(platfromAddress))
                                            continue;

                                        string strPattern2 = @"inet [a-z0-9.]*";
                                        Regex real_regular = new Regex(strPattern2);
                                        Match resultmatch = real_regular.Match(strMatch);
                                        if (resultmatch.Success)
                                        {
                                            string[] ipAddress = resultmatch.Value.Split(' ');
                                            platformDevices.ipv4Address = ipAddress[ipAddress.Length - 1];
                                            Console.WriteLine(platformDevices.ipv6Address + " ipv4= " + platformDevices.ipv4Address);
                                            break;
                                        }
                                    }

                                    // Items from ParseRoutes start without an ipv4Address, so a
                                    // non-null value means this attempt found one.
                                    if (platformDevices.ipv4Address != null)
                                    {
                                        break;
                                    }

                                    getIpv4RetryCount++;
                                    Thread.Sleep(100);
                                } while (getIpv4RetryCount < 10);


                                platformDevices.serialNumber = serialNumber;
                                string macADpattern1 = "-";
                                string macADreplacement1 = "";
                                // Dashes are stripped from the MAC, so "aa-bb-cc-dd-ee-ff" becomes
                                // "aabbccddeeff".
                                platformDevices.macAddress = Regex.Replace(platformDevices.macAddress, macADpattern1, macADreplacement1);
                                platformDevices.ipv6Address = "[" + platformDevices.ipv6Address + "]";
                                lock (_Lock)
                                {
                                    // Two neighbour entries for the same address produce two
                                    // workers; only the first to reach this lock is added.
                                    bool itsRepeat = false;
                                    for (int i = 0; i < _newplatformInfoList.Count; i++)
                                    {
                                        if (_newplatformInfoList[i].ipv6Address == platformDevices.ipv6Address)
                                        {
                                            itsRepeat = true;

                                        }
                                    }
                                    if (!itsRepeat)
                                    {
                                        _newplatformInfoList.Add(platformDevices);
                                        Setting.logger.LogEvent(platformDevices.ipv6Address + " add");
                                        Console.WriteLine(platformDevices.ipv6Address + " add");
                                    }

                                }
                            }
                            else
                            {
                                Setting.logger.LogEvent(platformDevices.ipv6Address + " not support model");
                                Console.WriteLine(platformDevices.ipv6Address + " not support model");
                            }
                        }
                        else
                        {
                            Setting.logger.LogEvent(platformDevices.ipv6Address + " has installed TPE");
                            Console.WriteLine(platformDevices.ipv6Address + " has installed TPE");
                        }

                    }
                    else
                    {
                        Setting.logger.LogEvent(platformDevices.ipv6Address + " has installed TPG");
                        Console.WriteLine(platformDevices.ipv6Address + " has installed TPG");
                    }
                    shellStream.Close();
                }
                catch (Exception exception)
                {
                    // Any exception from connecting or probing is logged and the device is left
                    // out of the results.
                    Setting.logger.LogEvent(platformDevices.ipv6Address + " connect break: " + exception);

                    Console.WriteLine(platformDevices.ipv6Address + "connect break");
                }
                // Disconnect and Dispose run after both success and a caught failure, releasing
                // the connection before the completion count is bumped.
                sshClient.Disconnect();
                sshClient.Dispose();
                
            }

            // Interlocked because several workers finish concurrently while GetPlatformInfo's wait
            // loop reads this counter.
            Interlocked.Increment(ref _deviceFinishCount);

        }

        /// <summary>
        /// Sends one ICMPv6 echo to ff02::1, the link-local all-nodes multicast address, on every
        /// IPv6-capable, non-loopback interface, so that devices on each link reply and appear in
        /// the neighbour table read afterwards. Replies are not examined; interface details are
        /// only printed.
        /// </summary>
        public static void PingIPv6NetworkInterfaces()
        {
            Ping ping = new Ping();
 
            

            // Get a list of all network interfaces (usually one per network card, dialup, and VPN connection)
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            Console.WriteLine("IPv6 interface information for {0}.{1}", properties.HostName, properties.DomainName);

            //broadcast to get platform
            int interfaceCount = 0;
            foreach (NetworkInterface networkinterface in networkInterfaces)
            {
                if (networkinterface.Supports(NetworkInterfaceComponent.IPv6) == false)
                {
                    continue;
                }

                // Skip loopback interfaces.
                if (networkinterface.NetworkInterfaceType.ToString().Contains("Loopback"))
                {
                    continue;
                }
                interfaceCount++;
                Console.WriteLine();
                Console.WriteLine(networkinterface.Description);
                Console.WriteLine(string.Empty.PadLeft(networkinterface.Description.Length, '='));
                IPInterfaceProperties ipProperties = networkinterface.GetIPProperties();
                IPv6InterfaceProperties property6 = ipProperties.GetIPv6Properties();
                if (property6 == null)
                {
                    // IPv6 is not configured on this adapter.
                    Console.WriteLine("No IPv6 information is available for this interface.");
                    Console.WriteLine();
                    continue;

                }

                Console.WriteLine("  Index ............................. : {0}", property6.Index);
                Console.WriteLine("  MTU ............................... : {0}", property6.Mtu);
                // The %index suffix scopes the multicast address to this interface; Send blocks
                // for up to 1000 ms.
                ping.Send(String.Format("ff02::1%{0}", property6.Index), 1000);

            }
            if (interfaceCount == 0)
            {
                Console.WriteLine("  No IPv6 interfaces were found.");
                Console.WriteLine();
            }

        }

        /// <summary>
        /// Reads the OS IPv6 neighbour cache with netsh interface ipv6 show neighbor on Windows or
        /// ndp -an elsewhere, and parses it with ParseRoutes.
        /// </summary>
        private static List<PlatformDevicesItem> GetIPv6RouteOutput()
        {

            if (Setting.isWindows)
            {
                using Process netsh = new Process();
                netsh.StartInfo.FileName = "netsh";
                netsh.StartInfo.Arguments = "interface ipv6 show neighbor";
                netsh.StartInfo.UseShellExecute = false;
                netsh.StartInfo.RedirectStandardOutput = true;

                netsh.Start();


                // Standard output is read to the end before WaitForExit, since waiting first could
                // block if the child filled the pipe buffer.
                List<PlatformDevicesItem> platformInfoList = ParseRoutes(netsh.StandardOutput);


                netsh.WaitForExit();

                return platformInfoList;
            }
            else
            {
                //ndp -an
                using Process ndp = new Process();
                ndp.StartInfo.FileName = "ndp";
                ndp.StartInfo.Arguments = "-an";
                ndp.StartInfo.UseShellExecute = false;
                ndp.StartInfo.RedirectStandardOutput = true;

                ndp.Start();


                List<PlatformDevicesItem> platformInfoList = ParseRoutes(ndp.StandardOutput);


                ndp.WaitForExit();

                return platformInfoList;
            }
        }

        /// <summary>
        /// Splits one neighbour-table line into address and MAC. On Windows the address column ends
        /// at the 22nd consecutive space of padding; elsewhere it ends at the first space. The
        /// value is the first later space-separated token containing the MAC prefix in dash form on
        /// Windows or colon form elsewhere, or empty if no token does. Returns null when the line
        /// never reaches the required run of spaces.
        /// </summary>
        private static KeyValuePair<string, string>? ScanLabel(string line)
        {
                int idx = 0;
                int sCount = 0;
                foreach (char c in line)
                {
                    if (c == ' ')
                    {
                        sCount++;
                    }
                    else
                    {
                        sCount = 0;
                    }

                    if (Setting.isWindows)
                    {
                        if (sCount >= 22)
                        {
                            // idx is the position of the space that completed the run; trimming
                            // removes the padding before it.
                            string key = line.Substring(0, idx).Trim();
                            var arrtmp = line.Substring(idx + 1).Split(' ');
                            var value = string.Empty;

                            for (var i = 0; i < arrtmp.Length; i++)
                            {
                                if (arrtmp[i].Contains("00-90-e8"))
                                {
                                    value = arrtmp[i];
                                    break;
                                }
                            }

                            //37  Static fe80::280:e1ff:fe23:7f6 00-90-e8-25-06-57
                            return new KeyValuePair<string, string>(key, value);
                        }
                    }
                    else
                    {
                    if (sCount >= 1)
                    {
                        string key = line.Substring(0, idx).Trim();
                        var arrtmp = line.Substring(idx + 1).Split(' ');
                        var value = string.Empty;

                        for (var i = 0; i < arrtmp.Length; i++)
                        {
                            if (arrtmp[i].Contains("0:90:e8"))
                            {
                                value = arrtmp[i];
                                break;
                            }
                        }

                        //37  Static fe80::280:e1ff:fe23:7f6 00-90-e8-25-06-57
                        return new KeyValuePair<string, string>(key, value);
                    }
                }
                    idx++;
                }

                return null;
            

        }

        /// <summary>
        /// Collects link-local neighbour entries whose line contains "fe80" and either form of the
        /// MAC prefix, building items with an empty model and firmware. Lines ScanLabel cannot
        /// split are skipped, and duplicates are filtered with List.Contains, which uses
        /// PlatformDevicesItem's equality.
        /// </summary>
        private static List<PlatformDevicesItem> ParseRoutes(StreamReader netshOutput)
        {
            String line;
            var listRoutes = new List<PlatformDevicesItem>();
            // The whole output is read at once, which also drains the process pipe before the
            // caller waits for exit.
            StringReader readLine = new StringReader(netshOutput.ReadToEnd());
            // read the line
            while ((line = readLine.ReadLine()) != null)
            {
                // process the line
                if (line == null || line.Equals(string.Empty))
                {
                    continue;
                }

                if ((line.Contains("00-90-e8")|| line.Contains("0:90:e8")) && line.Contains("fe80"))
                {
                    var newline = ScanLabel(line);

                    if (!newline.HasValue) continue;
                    
                    
                    var clist = new PlatformDevicesItem
                    {
                        ipv6Address = newline.Value.Key,
                        macAddress = newline.Value.Value,
                        firmwareVersion = "",
                        modelName = ""
                    };

                    if (!listRoutes.Contains(clist))
                        listRoutes.Add(clist);
                }

                else
                {
                    continue;
                }
            }
            return listRoutes;
        }
    }
}
