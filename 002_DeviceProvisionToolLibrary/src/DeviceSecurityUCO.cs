namespace DeviceProvisionToolLibrary
{
    public class DeviceSecurityUCO
    {
        /// <summary>
        /// The device's provisioning service settings; schedule.enable is read.
        /// </summary>
        public class ProvisioningConfiguration
        {
            public Schedule schedule { get; set; }
        }

        public class Schedule
        {
            public bool enable { get; set; }
        }
    }
}
