// Stand-in for the recovery OS core (SOSCore): the boot mode the recovery OS was started in,
// read from the simulated machine's description (machine.json), its work and base folders, and
// the app session store.
using System;
using System.IO;
using Newtonsoft.Json;
using utilities;

namespace SOSCore
{
    /// <summary>Three boot modes, each under the three names its callers use.</summary>
    public enum SOSBootMode
    {
        Unknown = 0,
        USB_SOS = 1, FromUSB = USB_SOS, USBMode = USB_SOS,
        WINRE_SOS = 2, FromDownload = WINRE_SOS, DiskMode = WINRE_SOS,
        CLOUD_SOS = 3, FromRamDisk = CLOUD_SOS, RAMMode = CLOUD_SOS,
    }

    public static class SOSUtils
    {
        /// <summary>The machine's bootMode (any of a mode's names), Unknown when it has none.</summary>
        public static SOSBootMode SOSBootMode
        {
            get
            {
                SOSBootMode mode;
                return Enum.TryParse(Simulated.Machine.Load().BootMode, true, out mode) ? mode : SOSBootMode.Unknown;
            }
        }

        /// <summary>The recovery OS's work folder: the current directory.</summary>
        public static string GetWorkFolder()
        {
            return Directory.GetCurrentDirectory();
        }

        /// <summary>The folder the recovery OS runs from, ending with a separator.</summary>
        public static string GetBaseFolder()
        {
            string folder = Utils.ApplicationCurrentFolder;
            return folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// The app session: saved as a small JSON file (when the session started, when it was saved)
    /// to CurrentSessionFileFullPath, or to session.json inside it when that names a folder.
    /// </summary>
    public class AppSessionManager
    {
        public const string SESSION_FILE_NAME = "session.json";

        private readonly DateTime m_started = DateTime.Now;

        public string CurrentSessionFileFullPath { get; set; } = Path.Combine(SOSUtils.GetWorkFolder(), SESSION_FILE_NAME);

        /// <summary>True when the file is written; an existing file is kept unless overwrite.</summary>
        public bool SaveSessionData(bool overwrite)
        {
            string path = CurrentSessionFileFullPath;
            try
            {
                // Callers name a folder with a trailing Windows separator, an ordinary character here.
                if (Directory.Exists(path) || path.EndsWith("\\") || path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    Directory.CreateDirectory(path);
                    path = Path.Combine(path, SESSION_FILE_NAME);
                }
                if (File.Exists(path) && !overwrite)
                {
                    return false;
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(new { started = m_started, saved = DateTime.Now }));
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Saving the session to " + path + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
