// Stand-in for the boot configuration and firmware tools of the utilities library: BCDGenerator
// and WmiBcdstore over a BCD store of this stand-in's own format (a JSON list of objects, each an
// id, a type and its elements, with type and element numbers from the BCD specification),
// BiosUtils over the firmware section of the simulated machine (machine.json), Utils'
// BackupEspBios/RecoveryEspBios (the ESP's EFI\Torritix\Bios folder, kept in the work folder) and
// ProcessHelper over Process.Start. Paths are built as the library builds them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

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

    /// <summary>An element that names another object: Id is that object's id.</summary>
    public class BcdObjectElement
    {
        public string Id { get; internal set; }
    }

    public class BCDObject
    {
        [JsonProperty] public string Id { get; internal set; }
        [JsonProperty] internal uint Type { get; set; }
        [JsonProperty] internal Dictionary<uint, string> Elements { get; set; } = new Dictionary<uint, string>();

        /// <summary>The element of that type, null when the object has none.</summary>
        public BcdObjectElement GetElement(uint type)
        {
            string value;
            return Elements.TryGetValue(type, out value) ? new BcdObjectElement { Id = value } : null;
        }
    }

    /// <summary>A BCD store file; opening one that is missing throws.</summary>
    public class WmiBcdstore
    {
        private readonly List<BCDObject> m_objects;

        public WmiBcdstore(string path)
        {
            m_objects = JsonConvert.DeserializeObject<List<BCDObject>>(File.ReadAllText(path));
        }

        public BCDObject[] EnumerateObjects(BCDObjectType type)
        {
            return m_objects.Where(o => o.Type == (uint)type).ToArray();
        }
    }

    public class BCDGenerator
    {
        private const string BOOTMGR_ID = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        private const uint OS_LOADER = 0x10200003;
        private const uint APP_DEVICE = 0x11000001, APP_PATH = 0x12000002, DESCRIPTION = 0x12000004, LOCALE = 0x12000005,
            OS_DEVICE = 0x21000001;

        /// <summary>As bcdboot: copies the OS image's boot manager to the ESP and writes the ESP's store,
        /// whose boot manager starts a loader of that OS by default.</summary>
        public bool GenerateBCD(string os, string esp)
        {
            string bootmgr = Path.Combine(os, @"Windows\Boot\EFI\bootmgfw.efi");
            if (!File.Exists(bootmgr) || !Directory.Exists(esp)
                || !FileUtils.CopyFile(bootmgr, Path.Combine(esp, @"EFI\Microsoft\boot\bootmgfw.efi"), true, true))
            {
                LogWrapper.Logger.Error("GenerateBCD: no boot manager in " + os + " or no ESP at " + esp);
                return false;
            }
            string loader = "{" + Guid.NewGuid() + "}";
            Save(Path.Combine(esp, @"EFI\Microsoft\Boot\BCD"),
                BootManager(esp, @"\EFI\Microsoft\Boot\bootmgfw.efi", loader),
                Loader(loader, os, os, "Windows", @"\Windows\system32\winload.efi", null));
            return true;
        }

        /// <summary>Writes the SOS store at storePath: a boot manager that starts the SOS entry guid.</summary>
        public bool CreateSOSEntry(string guid, string storePath, string os, string esp, out string id, string locale)
        {
            id = string.Empty;
            if (!Directory.Exists(esp))
            {
                LogWrapper.Logger.Error("CreateSOSEntry: no ESP at " + esp);
                return false;
            }
            Save(storePath, BootManager(esp, @"\EFI\Torritix\SOS\bootmgfw.efi", guid),
                Loader(guid, esp, os, "SOS", @"\EFI\Torritix\SOS\bootx64.efi", locale));
            id = guid;
            return true;
        }

        private static BCDObject BootManager(string esp, string path, string defaultId)
        {
            return new BCDObject { Id = BOOTMGR_ID, Type = (uint)BCDObjectType.BCDOBJECT_TYPE_FIRMWARE_BOOTMGR, Elements =
                { [APP_DEVICE] = Device(esp), [APP_PATH] = path, [(uint)BCDElementType.BOOT_MGR_DEFAULT_OBJECT] = defaultId } };
        }

        /// <summary>A loader of the program at path on the device volume, for the OS on the os volume.</summary>
        private static BCDObject Loader(string id, string device, string os, string description, string path, string locale)
        {
            BCDObject loader = new BCDObject { Id = id, Type = OS_LOADER, Elements =
                { [APP_DEVICE] = Device(device), [APP_PATH] = path, [DESCRIPTION] = description, [OS_DEVICE] = Device(os) } };
            if (locale != null)
            {
                loader.Elements[LOCALE] = locale;
            }
            return loader;
        }

        private static string Device(string root)
        {
            return "partition=" + root.TrimEnd('\\');
        }

        private static void Save(string path, params BCDObject[] objects)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(objects, Formatting.Indented));
        }
    }

    /// <summary>The firmware tool: changes the firmware section of machine.json.</summary>
    public static class BiosUtils
    {
        public enum ManipulationType { UEFIBootMode, DisableLegacyRom, EnableSecureBoot }

        /// <summary>0 when set. The tool is the machine's firmware here, so toolPath is not needed.</summary>
        public static int ConfigureBIOSSettings(string toolPath, ManipulationType type)
        {
            Simulated.Machine machine = Simulated.Machine.Load();
            switch (type)
            {
                case ManipulationType.UEFIBootMode: machine.Firmware.BootMode = "UEFI"; break;
                case ManipulationType.DisableLegacyRom: machine.Firmware.LegacyRom = false; break;
                case ManipulationType.EnableSecureBoot: machine.Firmware.SecureBoot = true; break;
            }
            machine.Save();
            return 0;
        }
    }

    public static class ProcessHelper
    {
        /// <summary>Runs a program and waits for it: its exit code, -1 when it cannot start. The library
        /// passes no output handler and no timeout, and always waits, so those are not modelled.</summary>
        public static int LaunchApp(string file, string args, int timeout, DataReceivedEventHandler outputHandler, string workDir, ProcessWindowStyle style, bool wait = true)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = workDir, WindowStyle = style, UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("LaunchApp " + file + " failed: " + ex.Message);
                return -1;
            }
        }
    }

    public static partial class Utils
    {
        private const string ESP_BIOS_FOLDER = @"EFI\Torritix\Bios";

        private static string EspBiosBackup
        {
            get { return Path.Combine(SOSCore.SOSUtils.GetWorkFolder(), "EspBios"); }
        }

        /// <summary>Saves the firmware folder of the current ESP (one with a letter).</summary>
        public static void BackupEspBios()
        {
            FileUtils.DeleteDirQuietly(EspBiosBackup, true);
            string folder = Simulated.Machine.Load().Disks.SelectMany(d => d.Partitions)
                .Where(p => p.GptType == Simulated.Gpt.Esp && p.DriveLetter != "")
                .Select(p => Path.Combine(Simulated.Machine.Root(p.DriveLetter), ESP_BIOS_FOLDER)).FirstOrDefault(Directory.Exists);
            if (folder != null)
            {
                FileUtils.CopyDirectory(folder, EspBiosBackup);
            }
        }

        /// <summary>Puts the saved firmware folder back on the new ESP.</summary>
        public static void RecoveryEspBios(string esp)
        {
            if (Directory.Exists(EspBiosBackup))
            {
                FileUtils.CopyDirectory(EspBiosBackup, Path.Combine(esp, ESP_BIOS_FOLDER));
            }
        }
    }
}
