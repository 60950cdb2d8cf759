namespace DeviceProvisionToolLibrary
{
    public class DeviceRegistrationUCO
    {
        /// <summary>
        /// The parts of "HostName=..;SharedAccessKeyName=..;SharedAccessKey=..".
        /// </summary>
        public static void SplitConnectString(string connectionString, ref string hostName, ref string keyName, ref string key)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int index = part.IndexOf('=');
                if (index < 0)
                    continue;
                string value = part.Substring(index + 1);
                switch (part.Substring(0, index).Trim())
                {
                    case "HostName":
                        hostName = value;
                        break;
                    case "SharedAccessKeyName":
                        keyName = value;
                        break;
                    case "SharedAccessKey":
                        key = value;
                        break;
                }
            }
        }
    }
}
