// Stand-in for the recovery OS core (SOSCore): the boot mode the recovery OS was started in,
// read from the simulated machine's description (machine.json), its work and base folders, and
// the app session store.
using System;
using System.IO;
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
        public static SOSBootMode SOSBootMode
        {
            get { throw new NotImplementedException(); }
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

    /// <summary>Keeps the app session's data and saves it to CurrentSessionFileFullPath.</summary>
    public class AppSessionManager
    {
        public const string SESSION_FILE_NAME = "session.json";

        public string CurrentSessionFileFullPath { get; set; }

        public bool SaveSessionData(bool overwrite)
        {
            throw new NotImplementedException();
        }
    }
}
