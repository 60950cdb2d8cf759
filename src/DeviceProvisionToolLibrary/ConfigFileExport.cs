/*
 * Carries a single download link as a plain data shape.
 */
using Newtonsoft.Json;


namespace DeviceProvisionToolLibrary
{
    public class ConfigFileExport
    {
        public string downloadLink { set; get; }
    }

}
