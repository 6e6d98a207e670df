/*
 * Picks and describes the disk a restore should target. GetValidDisks reads the disk map and drops
 * disks that are not internal, are below the size floor, or are neither HDD nor SSD. It scores the
 * rest through DetectDiskData and CalculateDiskPoints and marks the best one as recommended.
 * DetectDiskData combines an EFI system partition lookup with a check for known Windows 10 files
 * on the disk's lettered volumes, which EnumerateVolumeNames supplies. ChooseDisk stores the
 * chosen number in static state, which GetDSPPartition later reads to find the DSP partition's
 * drive letter on that disk.
 */
using System;
using System.Collections.Generic;
using OSRIUtils;
using utilities;
using diskmgmt;
using System.IO;
using Microsoft.WMI.Storage;
using TorritixExcaliburShareWinRE;
using System.Linq;

namespace OSRIUtils
{
    public class OSRIDiskDetector
    {
        /// <summary>
        /// Scores used to rank candidate disks, where a higher value wins: a disk holding Windows
        /// 10 with an ESP outranks one without an ESP, which outranks a blank disk, which outranks
        /// a disk without Windows.
        /// </summary>
        struct DiskPointsForSelection
        {
            public const int DISK_HAVING_NO_WINDOWS = 1;
            public const int DISK_BLANK = 2;
            public const int DISK_HAVING_WINDOWS_10_NO_ESP = 3;
            public const int DISK_HAVING_WINDOWS_10_AND_ESP = 4;
        }
        /// <summary>
        /// GetValidDisks keeps only internal disks at least this large.
        /// </summary>
        private const long MINIMAL_SIZE_DESIRED_IN_BYTES = 59055800320L; //55G
        /// <summary>
        /// Null until ChooseDisk is called; it is static, so one choice is shared by every caller
        /// in the process.
        /// </summary>
        private static int? s_diskNumber;

        #region Public methods

        /// <summary>
        /// Choose a disk as restore target disk.
        /// </summary>
        /// <param name="argDiskNumber"></param>
        public static void ChooseDisk(int argDiskNumber)
        {
            s_diskNumber = argDiskNumber;
        }

        /// <summary>
        /// Get the current disk number that has been chosen.
        /// </summary>
        public static int? CurrentDiskNumber()
        {
            return s_diskNumber;
        }

        /// <summary>
        /// Record drive letter of DSP partition.
        /// </summary>
        public static string DSPDriveLetter { get; set; }

        /// <summary>
        /// Enumerate all valid disks that can be chose as restore target.
        /// </summary>
        /// <param name="argDefaultChoice">argDefaultChoice, if there is not any valid data, -1 will be returned.</param>
        /// <returns></returns>
        public static List<OSRIDiskItem> GetValidDisks(out int argDefaultChoice)
        {
            // Stays -1 when no disk survives filtering, because the search loop below then has
            // nothing to match.
            argDefaultChoice = -1;

            // The running best candidate. The first surviving disk always replaces these defaults,
            // since any disk scores at least 1 and the running best score starts at 0.
            uint finalDiskNumber = 0;
            DiskType finalDiskType = DiskType.Unknown;
            ulong finalDiskSize = 0;
            List<OSRIDiskItem> disks = DiskUtils.GetDiskMOMap<OSRIDiskItem>();
            if (disks.Count > 0)
            {

                int iLastPickedDiskPointPoints = 0;
                // Walks from the last index down, so RemoveAt on the current index never shifts
                // the disks still to be visited. Example: an internal 256 GiB SSD with Windows 10
                // and an ESP sits at index 0, and a blank 1 TiB HDD at index 1. Index 1 is seen
                // first and taken with 2 points, then index 0 replaces it with 4, so the default
                // choice becomes 0.
                for (int iDiskIndex = disks.Count - 1; iDiskIndex >= 0; iDiskIndex--)
                {
                    if ((disks[iDiskIndex].IsInternalDisk) && (disks[iDiskIndex].Size >= MINIMAL_SIZE_DESIRED_IN_BYTES))
                    {
                        if ((disks[iDiskIndex].Type == DiskType.HDD) || (disks[iDiskIndex].Type == DiskType.SSD))
                        {
                            bool bHavingWindows10 = false;
                            bool bHavingESP = false;
                            // Queried again for every candidate disk. A disk with no lettered
                            // volume skips DetectDiskData, so both its flags stay false and it
                            // scores as blank or as having no Windows.
                            Dictionary<uint, List<string>> volumes = EnumerateVolumeNames();
                            if (volumes.ContainsKey(disks[iDiskIndex].Number))
                            {
                                DetectDiskData(disks[iDiskIndex], volumes[disks[iDiskIndex].Number], out bHavingWindows10, out bHavingESP);
                            }

                            if (bHavingWindows10)
                            {
                                disks[iDiskIndex].DataType = OSRIDiskDataType.Windows10;
                            }

                            int iPickedDiskPointPoints = CalculateDiskPoints(disks[iDiskIndex], bHavingWindows10, bHavingESP);

                            // A strictly higher score always wins; equal scores go to the
                            // tie-break below.
                            if (iPickedDiskPointPoints > iLastPickedDiskPointPoints)
                            {
                                iLastPickedDiskPointPoints = iPickedDiskPointPoints;
                                finalDiskNumber = disks[iDiskIndex].Number;
                                finalDiskType = disks[iDiskIndex].Type;
                                finalDiskSize = disks[iDiskIndex].Size;
                            }
                            else if (iPickedDiskPointPoints == iLastPickedDiskPointPoints)
                            {
                                // On a tie an SSD is preferred and, between two disks of the same
                                // class, the larger one. A non-SSD never displaces a chosen SSD,
                                // because no branch handles that pairing.
                                if (disks[iDiskIndex].Type != DiskType.SSD && finalDiskType != DiskType.SSD) //Both disk type != ssd. pick up the larger one.
                                {
                                    // Equal sizes do not skip, so the disk visited later, at a
                                    // lower index, takes the tie.
                                    if (finalDiskSize > disks[iDiskIndex].Size)
                                        continue;

                                    finalDiskNumber = disks[iDiskIndex].Number;
                                    finalDiskType = disks[iDiskIndex].Type;
                                    finalDiskSize = disks[iDiskIndex].Size;
                                }
                                else if (finalDiskType != DiskType.SSD && disks[iDiskIndex].Type == DiskType.SSD) //New SSD, have to pick up SSD
                                {
                                    finalDiskNumber = disks[iDiskIndex].Number;
                                    finalDiskType = disks[iDiskIndex].Type;
                                    finalDiskSize = disks[iDiskIndex].Size;
                                }
                                else if (finalDiskType == DiskType.SSD && disks[iDiskIndex].Type == DiskType.SSD) //Both disk type = ssd. pick up the larger one.
                                {
                                    if (finalDiskSize > disks[iDiskIndex].Size)
                                        continue;

                                    finalDiskNumber = disks[iDiskIndex].Number;
                                    finalDiskType = disks[iDiskIndex].Type;
                                    finalDiskSize = disks[iDiskIndex].Size;
                                }
                            }
                            // Kept disks jump past the RemoveAt below; only rejected disks reach
                            // it.
                            continue;
                        }
                    }

                    // Reached by disks that are external, under the size floor, or of another
                    // type.
                    disks.RemoveAt(iDiskIndex);
                }
            }

            // Turns the chosen disk number into its index in the filtered list, which is what the
            // caller receives as the default choice.
            for (int iDiskIndex = 0; iDiskIndex < disks.Count; iDiskIndex++)
            {
                if (disks[iDiskIndex].Number == finalDiskNumber)
                {
                    // At most one disk is flagged as recommended, since the loop stops at the
                    // first match.
                    disks[iDiskIndex].IsRecommended = true;
                    argDefaultChoice = iDiskIndex;
                    break;
                }
            }

            LogWrapper.Logger.Info(string.Format("Disk detector has listed {0} for Cloud Restore Disk Selection, {1} is the default choice.", disks.Count, argDefaultChoice));
            return disks;
        }

        /// <summary>
        /// Enumerate volume names of all disks on the current system.
        /// </summary>
        public static Dictionary<uint, List<string>> EnumerateVolumeNames()
        {
            Dictionary<uint, List<string>> result = new Dictionary<uint, List<string>>();


            // Each partition-to-volume association is resolved to its partition, so the drive
            // letter and disk number can be read.
            foreach (MSFT_PartitionToVolume partitionToVolume in MSFT_PartitionToVolume.GetInstances())
            {

                MSFT_PARTITION part = new MSFT_PARTITION(partitionToVolume.Partition);
                // Spaces and NUL characters are trimmed so that a partition with a blank letter
                // yields an empty string and is skipped; a letter such as C becomes the root C:\.
                string sDriveRoot = Convert.ToString(part.DriveLetter).Trim(new char[]{' ','\0'});
                if(!string.IsNullOrEmpty(sDriveRoot))
                {
                    sDriveRoot += ":\\";
                    // Groups roots by disk number, creating the list when the first root for that
                    // disk is seen.
                    if (result.ContainsKey(part.DiskNumber))
                    {
                        result[part.DiskNumber].Add(sDriveRoot);
                    }
                    else
                    {
                        List<string> volumePaths = new List<string>();
                        volumePaths.Add(sDriveRoot);
                        result.Add(part.DiskNumber, volumePaths);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Enumerate disk schema. 
        /// Currently, only partition offset is included.
        /// </summary>
        public static Dictionary<string, List<ulong>> EnumerateDiskSchema()
        {
            // Disk number to serial number, so that partitions can be grouped by serial rather
            // than by number.
            Dictionary<uint, string> dictDiskData = new Dictionary<uint, string>();
            List<OSRIDiskItem> disks = DiskUtils.GetDiskMOMap<OSRIDiskItem>();
            foreach (var disk in disks)
            {
                dictDiskData.Add(disk.Number, disk.SerialNumber);
            }

            Dictionary<string, List<ulong>> result = new Dictionary<string, List<ulong>>();

            foreach(MSFT_PARTITION part in MSFT_PARTITION.GetInstances())
            {

                // Partitions whose disk number is not in the disk map are left out.
                if (dictDiskData.ContainsKey(part.DiskNumber))
                {
                    if (result.ContainsKey(dictDiskData[part.DiskNumber]))
                    {
                        result[dictDiskData[part.DiskNumber]].Add(part.Offset);
                    }
                    else
                    {
                        List<ulong> partitionOffsetList = new List<ulong>();
                        partitionOffsetList.Add(part.Offset);
                        result.Add(dictDiskData[part.DiskNumber], partitionOffsetList);
                    }
                }
            }
            // The result is rebuilt in ascending serial-number order, and each offset list is then
            // sorted ascending, so the offsets do not depend on the order in which partitions were
            // enumerated.
            Dictionary<string, List<ulong>> dictResult = result.OrderBy(p => p.Key).ToDictionary(p => p.Key, o => o.Value);

            foreach (var p in dictResult.Keys)
            {
                dictResult[p].Sort();
            }

            return dictResult;
        }


        /// <summary>
        /// Identify data type on current disk.
        /// </summary>
        /// <param name="argDisk"></param>
        /// <param name="argVolumeNames"></param>
        /// <param name="argHavingWindows10">True if windows 10 has been identified on current disk.</param>
        /// <param name="argHavingESP">True if ESP has been identified on current disk.</param>
        public static void DetectDiskData(OSRIDiskItem argDisk, List<string> argVolumeNames, out bool argHavingWindows10, out bool argHavingESP)
        {
            // Both flags start false, so every early return below still leaves defined values.
            argHavingWindows10 = argHavingESP = false;
            
            // The ESP check runs before the settings check, so an ESP is reported even when
            // Windows 10 cannot be looked for. A null result counts as no ESP, since the lifted
            // comparison null > 0 is false.
            List<Partition> espParttions = PartitionUtils.GetSpecialPartitionNumbers(argDisk.Number, PartitionType.EFISystemPartition);
            if (espParttions?.Count > 0)
            {
                argHavingESP = true;
            }

            OSCriticalFileSettings settings = new OSCriticalFileSettings();
            // Without a non-empty Win10 entry in the critical-file settings there is nothing to
            // match, so the disk is reported as having no Windows 10.
            if (!settings.ContainsKey("Win10"))
            {
                LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                return;
            }

            if (settings["Win10"].Count == 0)
            {
                LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                return;
            }

            // Stops at the first volume on which any listed file exists.
            for (int iVolumeIndex = 0; iVolumeIndex < argVolumeNames.Count; iVolumeIndex++)
            {
                if (IdentifyPartition(argVolumeNames[iVolumeIndex], settings["Win10"]))
                {
                    argHavingWindows10 = true;
                    break;
                }
            }

        }

        /// <summary>
        /// Get specified disk object.
        /// </summary>
        /// <param name="diskNumber"></param>
        /// <returns></returns>
        public static OSRIDiskItem GetDiskInfo (uint diskNumber)
        {

            // Queries the disk map afresh on every call and returns the first disk whose number
            // matches, or null.
            List<OSRIDiskItem> disks = DiskUtils.GetDiskMOMap<OSRIDiskItem>();
            for (int iDiskIndex = 0; iDiskIndex < disks.Count; iDiskIndex++)
            {
                if (disks[iDiskIndex].Number == diskNumber)
                {
                    return disks[iDiskIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Get DSP Partition object.
        /// </summary>
        public static void GetDSPPartition()
        {                      
            try
            {
                // Reset first, so a letter from an earlier call never survives a lookup that finds
                // no match.
                DSPDriveLetter = string.Empty;
                int diskNumber;
                // Reads the disk stored by ChooseDisk.
                int.TryParse(CurrentDiskNumber().ToString(), out diskNumber);
                List<Partition> partitionList = null;
                partitionList = PartitionUtils.GetPartitionsOnDisk(diskNumber);
                if (partitionList != null)
                {
                    for (int partitionIndex = 0; partitionIndex < partitionList.Count; partitionIndex++)
                    {
                        // A partition counts as DSP only when both its label and its GPT type GUID
                        // match; if several match, the last one's letter is kept.
                        if (partitionList[partitionIndex].Label.Equals("DELLSUPPORT", StringComparison.OrdinalIgnoreCase) &&
                            Utils.CompareGuids(partitionList[partitionIndex].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                        {
                            DSPDriveLetter = partitionList[partitionIndex].DriveLetter;
                        }
                    }
                }
                // DSPDriveLetter is empty when no partition matches.
                LogWrapper.Logger.Debug("GetDSPPartition:" + DSPDriveLetter);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers see only the letter, which
                // may be empty.
                LogWrapper.Logger.Error("GetDSPPartition Error:" + ex.ToString());
            }    
        }
        #endregion Public methods

        #region Private methods

        private static int CalculateDiskPoints(OSRIDiskItem argDisk, bool argHavingWindows10, bool argHavingESP)
        {
            // Starts at 1, so every scored disk beats the initial best of 0 in GetValidDisks.
            int iPickedDiskPointPoints = DiskPointsForSelection.DISK_HAVING_NO_WINDOWS;

            // A disk whose free plus unallocated space equals its whole size is blank. This check
            // comes first, so a blank disk scores 2 even if Windows 10 was reported.
            if ((argDisk.FreeSizeInBytes + argDisk.UnallocatedSizeInBytes) == argDisk.Size)
                iPickedDiskPointPoints = DiskPointsForSelection.DISK_BLANK;
            else if (argHavingWindows10)
            {
                // Windows 10 alone scores 3, and with an ESP it scores 4; a non-blank disk without
                // Windows 10 keeps 1, whatever its ESP.
                iPickedDiskPointPoints = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_NO_ESP;
                if (argHavingESP)
                {
                    iPickedDiskPointPoints = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_AND_ESP;
                }
            }
            return iPickedDiskPointPoints;
        }

        private static bool IdentifyPartition(string argDriveRootName, List<OSIdentityDatum> argCriticalFiles)
        {
            bool bRet = false;

            for (int iCriticalFileIndex = 0; iCriticalFileIndex < argCriticalFiles.Count; iCriticalFileIndex++)
            {
                string sFilePathRelative = argCriticalFiles[iCriticalFileIndex].FileRelativePath;
                // Each relative path from the settings is joined to the drive root, such as C:\;
                // one existing file is enough.
                if (File.Exists(Path.Combine(argDriveRootName, sFilePathRelative)))
                {
                    bRet = true;
                    break;
                }
            }
            return bRet;
        }


        #endregion Private methods
    }
}
