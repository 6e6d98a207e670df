/*
 * Static helpers for bootable recovery media and the Image partition. One finds the first USB or
 * SD volume that carries a UEFI x64 boot loader. Another deletes the osri apps and drivers folders
 * from the NTFS volume on the source USB disk. A third prunes the Image partition down to a list
 * of wanted files. The last copies the autorun icon and AUTORUN.inf from the running program's
 * drive into given folders, switching to a separate icon for the Cyberel variant.
 */
using TorritixExcaliburShareWinRE;

using Microsoft.Wim;

using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Reflection;





using UnattendUtils;

using utilities;

using utilities.Rollback;

using diskmgmt;





namespace OSRIUtils

{
    public class OSRIUtilities

    {

        /// <summary>
        /// Volumes are checked in the order findAllVolumes yields them, and the first match wins; a
        /// backslash is appended to its logical drive name. When none match, the out value is empty
        /// and the result is false.
        /// </summary>
        public static bool GetBootableDriveName(out string argBootableDriveName)

        {

            bool returnValue = false;

            argBootableDriveName = string.Empty;



            IEnumerable<Volume> volumeList = Drive_Utilities.findAllVolumes();



            foreach (Volume volume in volumeList)

            {

                if (Drive_Utilities.IsUSBDriver(volume) || Drive_Utilities.IsSDDriver(volume))

                {

                    string volumePath = volume.logicalDrive;

                    

                    if (!string.IsNullOrEmpty(volumePath) && File.Exists(volumePath + @"\EFI\Boot\bootx64.efi"))

                    {

                        argBootableDriveName = volumePath + @"\";

                        returnValue = true;



                        break;

                    }

                }

            }

            return returnValue;

        }



        /// <summary>
        /// Each folder deletion is attempted on its own, so a failure on apps still lets drivers be
        /// removed. Failures are only logged, and nothing is returned to the caller.
        /// </summary>
        public static void CleanAppsAndDriversFromUSB()

        {

            string usbBootableDriveName = PartitionInfoMng.GetSourceDrive();



            if (!string.IsNullOrEmpty(usbBootableDriveName))

            {

                LogWrapper.Logger.Info("Start looking for NTFS partition in USB by the bootable drive " + usbBootableDriveName + ".");

                OSRIPartitionWrapper SysPart = new OSRIPartitionWrapper();



                int usbDiskNumber = 0;

                string ntfsVolumeDriveLetterInUSB = SysPart.GetNTFSVolumeLetterInUSB(usbBootableDriveName, out usbDiskNumber);



                if (string.IsNullOrEmpty(ntfsVolumeDriveLetterInUSB))

                {

                    LogWrapper.Logger.Error("System was unable to find bootable USB NTFS volume name when doing the clean-up of apps and drivers folder.");

                    return;

                }



                string appsPath = Path.Combine(ntfsVolumeDriveLetterInUSB, "osri\\apps");



                if (!FileUtils.DeleteDirQuietly(appsPath, true))

                {

                    LogWrapper.Logger.Error("System was unable to delete existing apps directory from bootable USB NTFS volume.");

                }



                string driversPath = Path.Combine(ntfsVolumeDriveLetterInUSB, "osri\\drivers");



                if (!FileUtils.DeleteDirQuietly(driversPath, true))

                {

                    LogWrapper.Logger.Error("System was unable to delete existing driver directory from bootable USB NTFS volume.");

                }



                LogWrapper.Logger.Info("System has finished the clean-up of apps and driver folder from bootable USB NTFS volume " + ntfsVolumeDriveLetterInUSB + ".");

            }

            else

            {

                LogWrapper.Logger.Error("System was unable to find bootable USB volume name when doing the clean-up of apps and drivers folder.");

            }

        }

        /// <summary>
        /// Works on the current disk, or disk 0 when none is detected. A null list does nothing,
        /// while an empty list removes every file. Entries must match the scanned FullName exactly,
        /// including drive letter and case, to be kept. Empty subfolders are removed afterwards.
        /// </summary>
        public static void CleanupImagePartition(List<String> downloadList)

        {

            if (downloadList == null)

            {

                return;

            }



            var diskNO = OSRIDiskDetector.CurrentDiskNumber();

            UInt32 diskIndex = 0;

            if (diskNO.HasValue)

            {

                diskIndex = (UInt32)(diskNO.Value);

            }

            var partitions = new OSRIPartitionCollection(diskIndex);

            if (partitions.ContainsPartition("Image"))

            {

                string partitionPath = partitions["Image"].DriveLetter + ":\\";

                var subFiles = FileSysUtils.ScanFolderFiles(partitionPath);

                // An empty partition is formatted first. If formatting fails the method stops;
                // otherwise it goes on to prune subfolders.
                if (subFiles == null || subFiles.Count == 0)

                {

                    LogWrapper.Logger.Info("The Image partition is empty, so format it!");

                    if (!PartitionUtils.FormatVolume(diskIndex, "Image", FileSystem.NTFS))

                    {

                        LogWrapper.Logger.Error("Fail to format the Image partition");

                        return;

                    }



                }



                if (subFiles != null)

                {

                    foreach (var subfile in subFiles)

                    {

                        // List.Contains is an exact, case-sensitive string comparison.
                        if (subfile.Exists && !downloadList.Contains(subfile.FullName))

                        {

                            LogWrapper.Logger.Info("Deleting the file: " + subfile.FullName);

                            FileUtils.DeleteFileQuietly(subfile.FullName);

                        }

                    }

                }





                // Only subfolders are pruned; the partition root itself stays.
                foreach (var path in Directory.GetDirectories(partitionPath))

                {

                    LogWrapper.Logger.Info("Checking the subdir of " + path);

                    FileSysUtils.RemoveEmptyFolders(path);

                }



            }

        }

        /// <summary>
        /// Sources are read from apps\bin\Images on the root of the drive that holds the entry
        /// assembly. A missing icon or AUTORUN.inf skips all copying with a warning. Results of the
        /// individual copies are not checked.
        /// </summary>
        public static void CopyIconStampToPaths(string[] paths)

        {

            if (paths == null || paths.Length < 1)

            {

                return;

            }

            string localDriverLetter = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);

            string infFilePath = Path.Combine(localDriverLetter, @"apps\bin\Images\AUTORUN.inf");



            // The Cyberel variant uses its own icon. It rewrites the icon name inside
            // AUTORUN.inf, and that rewrite changes the source file itself, not only the copies.
            if (Utils.IsCyberel())

            {

                if (!File.Exists((Path.Combine(localDriverLetter, @"apps\bin\Images\SAOSCyberel.ico"))))

                {

                    LogWrapper.Logger.Warn("Cyberel icon file does not exist in path:" + Path.Combine(localDriverLetter, @"apps\bin\Images\SAOSCyberel.ico"));

                    return;

                }



                if (!File.Exists(infFilePath))

                {

                    LogWrapper.Logger.Warn("AutoRun file does not exist in path:" + infFilePath);

                    return;

                }



                string infContent = File.ReadAllText(infFilePath);



                // A second run changes nothing, because 'SAOSCyberel.ico' does not contain
                // 'SAOS.ico'.
                infContent = infContent.Replace("SAOS.ico", "SAOSCyberel.ico");

                File.WriteAllText(infFilePath, infContent);

                foreach (string path in paths)

                {

                    FileUtils.CopyFileQuietly(Path.Combine(localDriverLetter, @"apps\bin\Images\SAOSCyberel.ico"), Path.Combine(path, "SAOSCyberel.ico"));

                    FileUtils.CopyFileQuietly(infFilePath, Path.Combine(path, "AUTORUN.inf"));

                    LogWrapper.Logger.Debug("Cyberel icon and inf copied to path: " + path);

                }



                // Returns so that the default icon is not copied as well.
                return;

            }



            if (!File.Exists(Path.Combine(localDriverLetter, @"apps\bin\Images\SAOS.ico")))

            {

                LogWrapper.Logger.Warn("Icon file does not exist in path:" + Path.Combine(localDriverLetter, @"apps\bin\Images\SAOS.ico"));

                return;

            }



            if (!File.Exists(infFilePath))

            {

                LogWrapper.Logger.Warn("AutoRun file does not exist in path:" + infFilePath);

                return;

            }



            foreach (string path in paths)

            {

                // Default variant: copies SAOS.ico and the unmodified AUTORUN.inf into each target
                // folder.
                FileUtils.CopyFileQuietly(Path.Combine(localDriverLetter, @"apps\bin\Images\SAOS.ico"), Path.Combine(path, "SAOS.ico"));

                FileUtils.CopyFileQuietly(infFilePath, Path.Combine(path, "AUTORUN.inf"));

                LogWrapper.Logger.Debug("Icon and inf copied to path: " + path);

            }

        }

    }

}
