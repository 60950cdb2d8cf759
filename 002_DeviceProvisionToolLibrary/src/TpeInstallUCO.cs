using System;

namespace DeviceProvisionToolLibrary
{
    public class TpeInstallUCO
    {
        public static DeviceSecurityUCO.ProvisioningConfiguration GetProvisioningConfiguration(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            throw new NotImplementedException("Jobs");
        }

        public static int EnableProvisioningConfiguration(string ipAddress, ref string responseString, bool enable, Login deviceLogin)
        {
            throw new NotImplementedException("Jobs");
        }
    }
}
