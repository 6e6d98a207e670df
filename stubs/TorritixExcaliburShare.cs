// Stand-in for the shared constants and settings libraries of the recovery OS
// (TorritixExcaliburShare, TorritixExcaliburShareWinRE): names, paths, the partition kinds,
// the settings file and the critical-file list that marks an installed Windows.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace TorritixExcaliburShare
{
    public static class MainOSContents
    {
        public const string WinServiceAppName = "Support Service";
        public const string SAUpdatePluginName = "Support Update Plugin";
        public const string ExcaliburDataFolder = @"C:\ProgramData\SupportOS";
    }
}

namespace TorritixExcaliburShareWinRE
{
    /// <summary>Partition kinds; each pair of names is one partition and shares one value.</summary>
    public enum PartitionType
    {
        Unknown = 0,
        OS = 1,
        ESP = 2, EFISystemPartition = ESP,
        TorritixSupport = 3, TORRITIX_SUPPORT = TorritixSupport,
        OSImage = 4, DONWLOAD_PLACE = OSImage,
        WinRE = 5, WinreTool = WinRE,
    }

    public static class SharedConstantsWinRE
    {
        public const string EXE_PATH_BiosUtil = @"tools\BiosUtil.exe";
    }

    public static class SysSettingsConstants
    {
        public const string FEATURE_OSRI_APPS_EXCLUEDED = "feature.osri.apps.excluded";
        public static readonly char[] FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs = { ',', ';' };
    }

    public class SysSettingsParser
    {
        private const string SETTINGS_FILE_NAME = "settings.json";

        /// <summary>The key's value in settings.json of the current directory (beside machine.json), else the default.</summary>
        public string GetValue(string key, string defaultValue)
        {
            if (!File.Exists(SETTINGS_FILE_NAME))
            {
                return defaultValue;
            }
            var settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(SETTINGS_FILE_NAME));
            string value;
            return settings != null && settings.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool GetBoolValue(string key, bool defaultValue)
        {
            throw new NotImplementedException();
        }
    }

    public static class CloudSystemSetting
    {
        public static SysSettingsParser GetInstace()
        {
            return new SysSettingsParser();
        }
    }

    public class OSIdentityDatum
    {
        public string FileRelativePath { get; set; }
    }

    /// <summary>OS name to the files that mark that OS as installed on a volume.</summary>
    public class OSCriticalFileSettings : Dictionary<string, List<OSIdentityDatum>>
    {
        public OSCriticalFileSettings()
        {
            Add("Win10", new List<OSIdentityDatum>
            {
                new OSIdentityDatum { FileRelativePath = @"Windows\System32\ntoskrnl.exe" },
            });
        }
    }
}
