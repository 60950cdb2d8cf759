/*
 * Plain property bags with no logic: a plan's accounts and device list, and a counted list of
 * named file entries.
 */
using System;
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    //ApplyPlan付加データ構造
    public class ApplyPlanData
    {
        public ParameterForDeviceScanning tpeDeviceAccount { get; set; }
        public PlatformAccount platformAccount { get; set; }
        public List<String> provisioningDevices { get; set; }
    }

    public class DebPoolList
    {
        /// <summary>
        /// Stored separately from data; nothing here keeps it equal to the list length.
        /// </summary>
        public int count { get; set; }
        public List<DebPoolFileData> data { get; set; }
    }
    public class DebPoolFileData
    {
        public int fileUseCount { get; set; }
        public String debFileName { get; set; }
    }

}
