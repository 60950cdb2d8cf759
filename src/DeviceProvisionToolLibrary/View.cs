/*
 * Plain data classes serialised with Newtonsoft.Json; most property names match the JSON keys
 * directly. Nesting mirrors the JSON envelopes: tppUpgradeMessage wraps tppUpgradeMessageData
 * under data, CloudRelseaseNote reaches a relseaseNote through data.newVersion, and UpdateInfo
 * wraps one UpdateItem. The classes hold no logic, so unset members keep CLR defaults: null
 * strings and lists, false and zero.
 */
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    public class autoCheckSetting
    {
        public bool enable { set; get; }
    }

    public class CloseStatusSetting
    {
        public string messageType { set; get; }
        public bool closeStatus { set; get; }
    }

    public class CloudRelseaseNoteNewVersion
    {
        public string version { set; get; }
        public relseaseNote releaseNote { set; get; }
    }

    public class CloudRelseaseNoteData
    {
        public CloudRelseaseNoteNewVersion newVersion { set; get; }
    }

    public class CloudRelseaseNote
    {
        public CloudRelseaseNoteData data { set; get; }
    }

    /// <summary>
    /// DownloadPackage writes this into SettingFile.json in the extracted package folder;
    /// lastCheckeTime is serialised under that exact spelling.
    /// </summary>
    public class RecordConfig
    {
        public string releaseNoteUrl { set; get; }
        public string lastCheckeTime { set; get; }
        public bool autoCheckSetting { set; get; }
        public bool showTutorial { set; get; }
    }

    /// <summary>
    /// GetMessage leaves both lists null when no release note is known, so they serialise as null
    /// rather than as empty arrays.
    /// </summary>
    public class relseaseNote
    {
        public List<string> newFeatures { set; get; }
        public List<string> bugFixed { set; get; }
    }

    /// <summary>
    /// GetMessage sets type to "new-version", "up-to-date" or "no-change" and fills the version
    /// fields from Version.ToString; newVersion is empty unless a newer version was found.
    /// </summary>
    public class tppUpgradeMessageData
    {
        public string type { set; get; }
        public string currentVersion { set; get; }
        public string newVersion { set; get; }
        public relseaseNote releaseNote { set; get; }
        public bool closeStatus { set; get; }
    }

    public class tppUpgradeMessage
    {
        public tppUpgradeMessageData data { set; get; }
    }


    /// <summary>
    /// GetNewVersionInfo reads only version, buildNumber, downloadUrl and releaseNoteUrl from this
    /// item.
    /// </summary>
    public class UpdateItem
    {
        public int id { get; set; }
        public string category { get; set; }

        public string packageName { get; set; }

        public string displayName { get; set; }

        public string description { get; set; }

        public string version { get; set; }

        public string buildNumber { get; set; }

        public string status { get; set; }

        public string message { get; set; }

        public int size { get; set; }

        public string publisher { get; set; }

        public string downloadUrl { get; set; }

        public string checksumUrl { get; set; }

        public string signatureUrl { get; set; }

        public string releaseNoteUrl { get; set; }
        public Dependency dependency { get; set; }
        public string publishedAt { get; set; }

        public string createdAt { get; set; }

        public string updatedAt { get; set; }

    }

    /// <summary>
    /// Has no properties, so any object under the dependency key deserialises to an empty instance.
    /// </summary>
    public class Dependency
    {
    }

    public class UpdateInfo
    {
        public UpdateItem data { get; set; }
    }

    public class AutoUpdateData
    {
        public AutoUpdate data { get; set; }
    }

    public class AutoUpdate
    {
        public bool newVersion { get; set; }
        public string version { get; set; }
        public string downloadurl { get; set; }
        public string releasenoteUrl { get; set; }
    }

    /// <summary>
    /// AutoUpdateUCO sets action to "upgrade" or "normal" and, on a failed download, sets state to
    /// "download package fail".
    /// </summary>
    public class StateData
    {
        public string action { get; set; }

        public string state { get; set; }
    }

    public class StateItem
    {
        public StateData data { get; set; }
    }

    public class ExportConfigData
    {
        public string password { set; get; }
    }


    public class ExportConfigUrlData
    {
        public string url { set; get; }
    }


    public class ExportConfigUrlRoot
    {
        public ExportConfigUrlData data { set; get; }
    }

    public class ParameterForDownload
    {
        public List<DeviceInfo> deviceList { set; get; }
        public string action { set; get; }
        public bool encryption { set; get; }
        public string password { set; get; }

    }

    public class ParameterForUpload
    {
        public List<DeviceInfo> deviceList { set; get; }
        public string file { set; get; }
        public string password { set; get; }
    }

    public class ParameterForImportConfiguration
    {
        public bool apply { get; set; }
        public bool encryption { get; set; }
        public string password { get; set; }
    }

    public class ParameterForApplication
    {
        public List<DeviceInfo> deviceList { set; get; }
        public string filename { set; get; }
    }

}
