// Stand-in for the boot configuration and firmware tools: BCDGenerator and WmiBcdstore over a BCD
// store file of this stand-in's own format, and BiosUtils over the firmware section of machine.json.
using System;
using System.Diagnostics;

namespace utilities
{
    public enum BCDObjectType : uint
    {
        BCDOBJECT_TYPE_FIRMWARE_BOOTMGR = 0x10100001,
    }

    public enum BCDElementType : uint
    {
        BOOT_MGR_DEFAULT_OBJECT = 0x23000003,
    }

    public class BcdObjectElement
    {
        public string Id { get; internal set; }
    }

    public class BCDObject
    {
        public string Id { get; internal set; }
        public BcdObjectElement GetElement(uint type) { throw new NotImplementedException(); }
    }

    public class WmiBcdstore
    {
        public WmiBcdstore(string path) { throw new NotImplementedException(); }
        public BCDObject[] EnumerateObjects(BCDObjectType type) { throw new NotImplementedException(); }
    }

    public class BCDGenerator
    {
        public bool GenerateBCD(string os, string esp) { throw new NotImplementedException(); }
        public bool CreateSOSEntry(string guid, string storePath, string os, string esp, out string id, string locale) { throw new NotImplementedException(); }
    }

    public static class BiosUtils
    {
        public enum ManipulationType { UEFIBootMode, DisableLegacyRom, EnableSecureBoot }

        public static int ConfigureBIOSSettings(string toolPath, ManipulationType type) { throw new NotImplementedException(); }
    }

    public static class ProcessHelper
    {
        public static int LaunchApp(string file, string args, int timeout, DataReceivedEventHandler outputHandler, string workDir, ProcessWindowStyle style, bool wait = true) { throw new NotImplementedException(); }
    }

    public static partial class Utils
    {
        /// <summary>Saves the firmware folder of the current ESP.</summary>
        public static void BackupEspBios() { throw new NotImplementedException(); }

        /// <summary>Puts the saved firmware folder back on the new ESP.</summary>
        public static void RecoveryEspBios(string esp) { throw new NotImplementedException(); }
    }
}
