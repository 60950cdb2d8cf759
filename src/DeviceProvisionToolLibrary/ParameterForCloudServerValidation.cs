/*
 * Plain settings object for cloud server validation, holding a server type, a connection string,
 * email and password, and access key fields.
 */
namespace DeviceProvisionToolLibrary
{
    public class ParameterForCloudServerValidation
    {
        public string serverType { get; set; }
        public string connectionString { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string accessKeyId { get; set; }
        public string secretAccessKey { get; set; }
    }
}
