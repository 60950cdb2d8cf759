/*
 * Property bags with no logic: one carries a plan's settings as strings alongside seven uploaded
 * files, and the others nest a keyed error message and exception text inside a wrapper.
 */
using System;

namespace DeviceProvisionToolLibrary
{
    public class SmartPlanReceived
    {
        public String supportModel { get; set; }
        public String tpeInstallation { get; set; }
        public String softwareUpgrade { get; set; }
        public String configuration { get; set; }
        public String cloudService { get; set; }
        public String linuxCommand { get; set; }
        public String security { get; set; }
        public String planProtection { get; set; }
        /// <summary>
        /// IFormFile comes from ASP.NET Core, so these fit form-bound request data; each stays null
        /// unless set.
        /// </summary>
        public Microsoft.AspNetCore.Http.IFormFile softwareUpgradeFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile configurationFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile linuxCommandFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile tpeLocalFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile cloudCaCertFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile cloudCaPkFile { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile cloudrootCaCertFile { get; set; }
    }

    public class Error
    {
        public String key { get; set; }
        public String message { get; set; }
        public String exception { get; set; }
    }

    public class ErrorData
    {
        /// <summary>
        /// Holds one Error rather than a list, so only one error fits per instance.
        /// </summary>
        public Error error { get; set; }
    }
}
