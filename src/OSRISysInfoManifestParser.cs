/*
 * Locates and updates systeminfo.xml under OSRI\Config on the boot source drive. GetSysInfoPath
 * builds the path from PartitionInfoMng.GetSourceDrive, and GetOSRISystemInfo deserializes the
 * file found there. UpdateOsSysInfoFile loads that record or starts a new one, registers a
 * platform ID and saves it back. A separate static helper builds the same relative path on the
 * first removable drive that holds an EFI boot loader.
 */
using System;




using TorritixExcaliburShareWinRE;

using System.IO;

using utilities;

using System.Xml.Serialization;



namespace OSRIUtils

{
    public class OSRISysInfoManifestParser : Singleton<OSRISysInfoManifestParser>

    {

        private const string SYSTEM_INFO_XML_FILE_NAME = "systeminfo.xml";

        private const string SYSTEM_INFO_PATH_IN_USB  = "OSRI\\Config\\systeminfo.xml";



        /// <summary>
        /// Returns an empty string when no bootable removable drive is found.
        /// </summary>
        public static string GetOSRISysInfoPathFromPluggedInDisk()

        {

            string ntfsVolumeDriveLetter = string.Empty;

            if (OSRIUtilities.GetBootableDriveName(out ntfsVolumeDriveLetter))

            {

                return Path.Combine(ntfsVolumeDriveLetter, SYSTEM_INFO_PATH_IN_USB);

            }



            return string.Empty;            

        }



        /// <summary>
        /// Returns null when there is no source drive or the file is missing. Errors from
        /// deserializing are not caught here.
        /// </summary>
        public OSRISysInfo GetOSRISystemInfo()

        {

            string sysinfoPath = string.Empty;

            if (!GetSysInfoPath(out sysinfoPath))

            {

                return null;

            }



            if (File.Exists(sysinfoPath))

            {

                return utilities.ManifestUtil.Deserialize< OSRISysInfo>(sysinfoPath);

            }

            else

            {

                LogWrapper.Logger.Error("SystemInfoXMLFile not exists");

                return null;

            }

        }



        /// <summary>
        /// An empty source drive is taken to mean the machine did not boot from external media; the
        /// out value is then empty.
        /// </summary>
        public static bool GetSysInfoPath(out string sysinfoPath)

        {

            OSRIPartitionWrapper SysPart = new OSRIPartitionWrapper();

            string sourceDrive = PartitionInfoMng.GetSourceDrive();



            if (string.IsNullOrEmpty(sourceDrive))

            {

                LogWrapper.Logger.Info("Boot mode is not ExternalSOS");

                sysinfoPath = string.Empty;

                return false;

            }



            sysinfoPath = Path.Combine(sourceDrive, SYSTEM_INFO_PATH_IN_USB);

            LogWrapper.Logger.Debug("SystemInfoXMLFile: " + sysinfoPath);



            return true;

        }



        /// <summary>
        /// A null plaftormID is resolved from the running machine; an empty one makes
        /// RegisterSupportForPlatform throw, which is logged and returns false. If the file is
        /// missing, a fresh record is saved, holding only the newly registered ID. Any exception
        /// from loading, registering or saving is logged and returns false.
        /// </summary>
        public bool UpdateOsSysInfoFile(string plaftormID = null)

        {

            string sysinfoPath = string.Empty;



            if (!GetSysInfoPath(out sysinfoPath)||string.IsNullOrWhiteSpace(sysinfoPath))

            {

                LogWrapper.Logger.Error("Cannot save OS system info due to there is no target file.");

                return false;

            }



            try

            {

                if (plaftormID ==null)

                {

                    plaftormID = utilities.SystemInfo.GetPlatformID();

                }

                

                OSRISysInfo OSysInfo = GetOSRISystemInfo();

                if (OSysInfo==null)

                {

                    OSysInfo = new OSRISysInfo();

                }



                OSysInfo.RegisterSupportForPlatform(plaftormID);



                return OSysInfo.SaveToFile(sysinfoPath);

            }

            catch (Exception ex)

            {

                LogWrapper.Logger.Error(string.Format("Failed to save OSRI system info file, error: {0}", ex));

                return false;

            }

        }

    }

}
