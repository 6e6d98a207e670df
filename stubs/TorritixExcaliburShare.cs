// Stand-in for the shared constants and settings libraries of the recovery OS
// (TorritixExcaliburShare, TorritixExcaliburShareWinRE): names, paths, the partition kinds,
// the settings file (settings.ini beside machine.json) and the critical-file list that marks an
// installed Windows.
using System;
using System.Collections.Generic;
using System.IO;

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

    /// <summary>
    /// The recovery OS's settings: "key=value" lines of settings.ini in the current directory
    /// (beside machine.json), read on each call; blank lines and lines starting with '#' are skipped.
    /// </summary>
    public class SysSettingsParser
    {
        public const string FILE_NAME = "settings.ini";

        /// <summary>The key's value, trimmed; defaultValue when the file or the key is missing.</summary>
        public string GetValue(string key, string defaultValue)
        {
            if (!File.Exists(FILE_NAME))
            {
                return defaultValue;
            }
            foreach (string line in File.ReadAllLines(FILE_NAME))
            {
                int equals = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && equals > 0 && line.Substring(0, equals).Trim() == key)
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>The key's value as "true" or "false" (any case); defaultValue otherwise.</summary>
        public bool GetBoolValue(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(key, null), out value) ? value : defaultValue;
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
