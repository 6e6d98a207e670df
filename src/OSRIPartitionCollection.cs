/*
 * Classifies the partitions of one disk into named system partitions and user-created ones, then
 * answers questions about them. The constructor fills static state once. Each partition is matched
 * by label and GPT type GUID into a dictionary keyed by name, and partitions that carry the OS
 * type GUID under another label go to a user list. Flags record whether the ESP and DSP sit where
 * a cloud restore expects them. Every instance shares this state until Clean resets it, after
 * which a new instance must be constructed before any lookup. The free-space and DSP checks read
 * this state, and the DSP check also measures folders on RAM disks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using diskmgmt;
using utilities;

namespace OSRIUtils
{
    public class OSRIPartitionCollection
    {
        /// <summary>
        /// The ESP is treated as correctly placed only when it is the first partition in the list
        /// the disk returns.
        /// </summary>
        private const int ESP_PARITION_INDEX = 0;
        /// <summary>
        /// 512 MiB. IsTorritixPartitionForCloudSos accepts a DSP whose size lies between the folder
        /// sum plus this buffer and twice that total.
        /// </summary>
        private const long DSP_SIZE_BUFFER = 536870912; //Normal range: sos wim + extracted files + buffer. Suspicious range: sos wim + extracted files + 2 * buffer
        /// <summary>
        /// Set during construction; true only when the ESP's index is 0.
        /// </summary>
        private static bool isESPLocationCorrect;
        /// <summary>
        /// Set during construction from the DSP's position and, when the DSP is second to last,
        /// from the file system of the partition after it.
        /// </summary>
        private static bool isDSPLocationCorrect;
        /// <summary>
        /// Named partitions keyed by name; null after Clean until the constructor runs again.
        /// </summary>
        private static Dictionary<string, Partition> s_partitions;
        /// <summary>
        /// Partitions with the OS type GUID whose label is not OS.
        /// </summary>
        private static List<Partition> s_userCreatedPartitions;
        /// <summary>
        /// Total disk size in bytes, used as the end of the disk in the free-space calculation.
        /// </summary>
        private static UInt64 s_targetDiskSize;
        /// <summary>
        /// Marks the static state as filled; only Clean clears it.
        /// </summary>
        private static bool s_completed;

        #region Public methods start

        /// <summary>
        /// Constructor of OSRIPartitionCollection
        /// </summary>
        /// <param name="diskNumber"></param>
        public OSRIPartitionCollection(UInt32 diskNumber)
        {
            // Double-checked: the lock lets only one thread fill the state, and the second test
            // inside stops a thread that waited on the lock from filling it again. Once the state
            // is filled, constructing for any disk number reuses the first disk's data until Clean
            // is called.
            if (!s_completed)
            {
                lock(typeof(OSRIPartitionCollection))
                {
                    if (s_completed)
                        return;

                    s_targetDiskSize = DiskUtils.GetDiskTotalSizeInBytes(diskNumber);

                LogWrapper.Logger.Info(String.Format("Target disk's size = {0} ({1})", s_targetDiskSize, FileUtils.GetFileSizeDisplayName((long)s_targetDiskSize)));

                s_partitions = new Dictionary<string, Partition>();
                s_userCreatedPartitions = new List<Partition>();
                // The index order of this list decides the ESP and DSP location checks below.
                List<Partition> parts = PartitionUtils.GetPartitionsOnDisk((int)diskNumber);
                LogWrapper.Logger.Info(String.Format("OSRI Partition collection has got {0} partitions.", parts.Count));

                // Stays -1 until the DSP is found, which keeps the location check after the branch
                // chain inactive for earlier partitions.
                int iTorritixSupportPartitionIndex = -1;

                    isESPLocationCorrect = isDSPLocationCorrect = false;
                    for (int iPartIndex = 0; iPartIndex < parts.Count; iPartIndex++)
                {
                    //1. Identify DELLSUPPORT partition.
                    if (parts[iPartIndex].Label.Equals("DELLSUPPORT", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                    {
                        // Each branch stores its match under a fixed key, which the indexer,
                        // ContainsPartition and the free-space calculation look up.
                        s_partitions.Add("DELLSUPPORT", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got DELLSUPPORT partitions.");
                        iTorritixSupportPartitionIndex = iPartIndex;
                        LogWrapper.Logger.Info(String.Format("OSRI Partition collection has found DSP partition index={0}.", iTorritixSupportPartitionIndex));
                    }

                    //2. Identify Image partition.
                    else if (parts[iPartIndex].Label.Equals("Image", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                    {
                        s_partitions.Add("Image", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got Image partitions.");
                    }

                    //3. Identify WinRE partition.
                    else if (parts[iPartIndex].Label.Equals("WINRETOOLS", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                    {
                        s_partitions.Add("WINRETOOLS", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got WINRETOOLS partitions.");
                    }

                    //4. Identify ESP partition.
                    else if (parts[iPartIndex].Label.Equals("ESP", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "C12A7328-F81F-11D2-BA4B-00A0C93EC93B"))
                    {
                        s_partitions.Add("ESP", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got ESP partitions.");
                            // The ESP's index is judged against the full list, so any partition
                            // listed before it makes its location incorrect.
                            isESPLocationCorrect = (iPartIndex == ESP_PARITION_INDEX);
                            LogWrapper.Logger.Info(String.Format("OSRI Partition collection set isESPLocationCorrect={0} as its index is {1}", isESPLocationCorrect, iPartIndex));
                    }

                    //5. Identify OS partition.
                    else if (parts[iPartIndex].Label.Equals("OS", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                    {
                        s_partitions.Add("OS", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got OS partitions.");
                    }

                    //6. Identify MSR partition.
                    else if (parts[iPartIndex].Label.Equals("MSR", StringComparison.OrdinalIgnoreCase) &&
                        Utils.CompareGuids(parts[iPartIndex].GPTGUID, "E3C9E316-0B5C-4DB8-817D-F92DF00215AE"))
                    {
                        s_partitions.Add("MSR", parts[iPartIndex]);
                        LogWrapper.Logger.Info("OSRI Partition collection has got MSR partitions.");
                    }                    

                    //7. Collect user created partitions.
                    else if (Utils.CompareGuids(parts[iPartIndex].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                    {
                            // Reached only by partitions with the OS type GUID whose label is not
                            // OS, since every other branch needs a different GUID or that label.
                            s_userCreatedPartitions.Add(parts[iPartIndex]);
                    }

                        // Runs for every partition from the DSP onward, but only when the DSP is
                        // not the first partition and is one of the last two. Example with 6
                        // partitions: a DSP at index 4 passes (4 > 3), its own pass sets false,
                        // and index 5 then sets the flag from its file system. A DSP at index 5
                        // sets true. A DSP at index 3 fails the test, so the flag stays false.
                        if  (iTorritixSupportPartitionIndex > 0  &&  iTorritixSupportPartitionIndex > parts.Count - 3 )
                    {
                        if (iPartIndex <= iTorritixSupportPartitionIndex)
                        {
                                // Only the DSP's own pass gets here, because before it the index
                                // is -1 and the outer test fails; the flag is true when the DSP is
                                // last.
                                isDSPLocationCorrect = (iTorritixSupportPartitionIndex == parts.Count - 1);
                        }
                        else
                        {
                               // A partition after the DSP overrides the flag, which is true only
                               // if that partition is NTFS or FAT32.
                               isDSPLocationCorrect = (parts[iPartIndex].FileSystem == FileSystem.NTFS) || (parts[iPartIndex].FileSystem == FileSystem.FAT32);
                        }
                            LogWrapper.Logger.Info(String.Format("OSRI Partition collection has set isDSPLocationCorrect={0} as the partition {1} which is large than the DSP partition index {2} and its file system is {3}.",
                                                                        isDSPLocationCorrect, iPartIndex, iTorritixSupportPartitionIndex, parts[iPartIndex].FileSystem.ToString()));
                    }
                }
                // Set inside the lock after the loop, so an exception during classification leaves
                // the state marked unfilled.
                s_completed = true;
                }
            }
        }
        
        /// <summary>
        /// Clean OSRIPartitionCollection struct.
        /// </summary>
        public static void Clean()
        {
            // Resets all static state so the next constructor call rebuilds it, possibly for
            // another disk. Because s_partitions becomes null, the indexer, ContainsPartition and
            // the free-space query throw until that rebuild happens.
            s_partitions?.Clear();
            s_userCreatedPartitions?.Clear();
            s_targetDiskSize = 0;
            s_partitions = null;
            s_completed = false;
            isESPLocationCorrect = isDSPLocationCorrect = false;
        }
        #endregion Public methods start

        #region Public members start

        /// <summary>
        /// Query partition object by its name
        /// </summary>
        /// <param name="partitionName"></param>
        /// <returns></returns>
        public Partition this[string partitionName]
        {
            get
            {
                // Returns null for a name that was not found, rather than throwing.
                if (s_partitions.ContainsKey(partitionName))
                    return s_partitions[partitionName];

                return null;
            }
        }

        /// <summary>
        /// Get unallocated free space size in the disk, which occurs after the last user partition.
        /// </summary>
        /// <returns></returns>
        public Int64 GetUserAffectedUnallocatedFreeSpaceSizeInBytes()
        {
            // Identify bottom edge partition offset which is occupied by user
            Int64 iBottomEdgeOccupiedByUserPartitionOffset = -1; //Partition offsets are counted from 0.
            // Size of the user-side partition with the highest offset found so far; together with
            // its offset it marks where user data ends.
            Int64 iBottomEdgeOccupiedByUserPartitionSize = 0;
            string sBottomEdgeOccupiedByUserPartitionName = string.Empty;
            // Smallest named-partition offset past the user edge; MaxValue means no named
            // partition follows.
            Int64 iSubsequentPartitionOffset = Int64.MaxValue;

            // Identify top edge partition offset which is not occupied by user
            Int64 iTopEdgeNotOccupiedByUserPartitionOffset = Int64.MaxValue; //Partition offsets are counted from 0.


            // Identify bottom edge partition offset and top edge partition offset
            foreach (string sPartitionKey in s_partitions.Keys)
            {
                // Of the named keys, only the OS branch stores a partition with this GUID, so this
                // picks the OS partition as the starting user edge.
                if (Utils.CompareGuids(s_partitions[sPartitionKey].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                {
                    if (s_partitions[sPartitionKey].Offset > iBottomEdgeOccupiedByUserPartitionOffset)
                    {
                        iBottomEdgeOccupiedByUserPartitionOffset = s_partitions[sPartitionKey].Offset;
                        iBottomEdgeOccupiedByUserPartitionSize = s_partitions[sPartitionKey].Size;
                        sBottomEdgeOccupiedByUserPartitionName = s_partitions[sPartitionKey].Label;
                    }
                }
                else if (((string.Compare(sPartitionKey, "MSR", true) != 0) &&
                                (string.Compare(sPartitionKey, "ESP", true) != 0)) &&
                                    (s_partitions[sPartitionKey].Offset < iTopEdgeNotOccupiedByUserPartitionOffset))
                {
                    // The lowest offset among the other named partitions, leaving out MSR and ESP,
                    // marks where the hidden partitions begin.
                    iTopEdgeNotOccupiedByUserPartitionOffset = s_partitions[sPartitionKey].Offset;
                }
            }

            LogWrapper.Logger.Info(String.Format("The first hidden partition's offset is {0} ({1}).",
                        iTopEdgeNotOccupiedByUserPartitionOffset, FileUtils.GetFileSizeDisplayName(iTopEdgeNotOccupiedByUserPartitionOffset)));

            // With no hidden partition, the free space runs to the end of the disk.
            if (iTopEdgeNotOccupiedByUserPartitionOffset == Int64.MaxValue)
                iTopEdgeNotOccupiedByUserPartitionOffset = (long)s_targetDiskSize;

            //If user doesn't create partiton, return ESP partition's end offset as bottom edge occupied by user offset. 
            if (sBottomEdgeOccupiedByUserPartitionName == string.Empty)
            {
                // With no OS partition, the free space runs from the end of the ESP (offset plus
                // size) to the first hidden partition or the disk end. Without an ESP, the whole
                // span from offset 0 is returned.
                if(s_partitions.ContainsKey("ESP"))
                    return iTopEdgeNotOccupiedByUserPartitionOffset - (s_partitions["ESP"].Offset + s_partitions["ESP"].Size);
                else
                    return iTopEdgeNotOccupiedByUserPartitionOffset;
            }

            // If user creates partition, identify the last user created partition
            for (int iUserCreatedPartitionIndex = 0;
                    iUserCreatedPartitionIndex < s_userCreatedPartitions.Count;
                    iUserCreatedPartitionIndex++)
            {
                // A user-created partition placed after the OS partition moves the edge, ending at
                // the last such partition.
                if (s_userCreatedPartitions[iUserCreatedPartitionIndex].Offset > iBottomEdgeOccupiedByUserPartitionOffset)
                {
                    iBottomEdgeOccupiedByUserPartitionOffset = s_userCreatedPartitions[iUserCreatedPartitionIndex].Offset;
                    iBottomEdgeOccupiedByUserPartitionSize = s_userCreatedPartitions[iUserCreatedPartitionIndex].Size;
                    sBottomEdgeOccupiedByUserPartitionName = s_userCreatedPartitions[iUserCreatedPartitionIndex].Label;
                }
            }

            LogWrapper.Logger.Info("The last user created partition is " + sBottomEdgeOccupiedByUserPartitionName + ".");
            LogWrapper.Logger.Info(String.Format("The last user affected partition's offset = {0} ({1})", iBottomEdgeOccupiedByUserPartitionOffset, FileUtils.GetFileSizeDisplayName(iBottomEdgeOccupiedByUserPartitionOffset)));
            LogWrapper.Logger.Info(String.Format("The last user affected partition's size = {0} ({1})", iBottomEdgeOccupiedByUserPartitionSize, FileUtils.GetFileSizeDisplayName(iBottomEdgeOccupiedByUserPartitionSize)));
            // Identify the next partition of user created partition
            foreach (string sParitionKey in s_partitions.Keys)
            {
                // Looks only among the named partitions for the nearest one after the user edge.
                if (s_partitions[sParitionKey].Offset > iBottomEdgeOccupiedByUserPartitionOffset &&
                    s_partitions[sParitionKey].Offset < iSubsequentPartitionOffset)
                {
                    iSubsequentPartitionOffset = s_partitions[sParitionKey].Offset;
                }
            }

            // Calculate the unallocated free space size which is affected by user
            {
                Int64 iUserAffectedDiskFreeSpaceSize = 0;
                // No named partition follows, so the space runs to the end of the disk.
                if (iSubsequentPartitionOffset == Int64.MaxValue)
                {
                    LogWrapper.Logger.Info("No subsequent partition.");
                    iUserAffectedDiskFreeSpaceSize =
                        (long)s_targetDiskSize - iBottomEdgeOccupiedByUserPartitionOffset - iBottomEdgeOccupiedByUserPartitionSize;
                }
                else
                {
                    LogWrapper.Logger.Info(String.Format("The subsequent partition's offset = {0} ({1})",
                                iSubsequentPartitionOffset, FileUtils.GetFileSizeDisplayName(iSubsequentPartitionOffset)));
                    // Example: OS at 1 GiB with a size of 100 GiB, a user partition at 101 GiB
                    // with 50 GiB, and a DSP at 490 GiB. The edge moves to the user partition, the
                    // DSP follows it, and the result is 490 - 101 - 50 = 339 GiB.
                    iUserAffectedDiskFreeSpaceSize =
                        iSubsequentPartitionOffset - iBottomEdgeOccupiedByUserPartitionOffset - iBottomEdgeOccupiedByUserPartitionSize;
                }
                LogWrapper.Logger.Info(String.Format("User affected unallocated space size = {0} ({1})",
                    iUserAffectedDiskFreeSpaceSize, FileUtils.GetFileSizeDisplayName(iUserAffectedDiskFreeSpaceSize)));
                return iUserAffectedDiskFreeSpaceSize;
            }
        }

        /// <summary>
        /// Return true when accessing partition indeed.
        /// </summary>
        /// <param name="partitionName"></param>
        /// <returns></returns>
        public bool ContainsPartition(string partitionName)
        {
            // Exact, case-sensitive match against the keys set in the constructor.
            return s_partitions.ContainsKey(partitionName);
        }

        /// <summary>
        /// Identifies if torritix partition is torritix partition for cloud restore os.
        /// </summary>
        /// <param name="partitionName"></param>
        /// <returns></returns>
        public bool IsTorritixPartitionForCloudSos(string partitionName)
        {
            // An absent partition is always reported as false.
            bool bRet = ContainsPartition(partitionName);
            if(bRet)
            {
                switch (partitionName)
                {
                    case "ESP":
                        // The ESP qualifies on its position alone.
                        bRet = isESPLocationCorrect;
                    break;
                    case "DELLSUPPORT":
                        // The DSP must be correctly placed and its size must fall in the range
                        // measured from the current RAM disks. Short-circuit evaluation skips the
                        // size measurement when the location already fails.
                        bRet = isDSPLocationCorrect && isDspPartitionSizeInNormalRangeForCloudSos(s_partitions[partitionName].Size);
                    break;
                    default:
                        // Any other stored name, such as OS or Image, is never accepted here.
                        bRet=false;
                    break;
                }
            }
            return bRet;
        }

private  bool isDspPartitionSizeInNormalRangeForCloudSos(Int64 dspSize)
        {
            bool result = false;

            // volume system is on.
            DirectoryInfo dirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));
            // The root of the Windows system folder, for example X:\; its apps folder is measured
            // below.
            string ramDriveLetter =  dirInfo.Root?.Name;
            if (string.IsNullOrEmpty(ramDriveLetter))
            {
                LogWrapper.Logger.Error("Failed to find the System Ramdisk drive");
                return result;
            }

            // sos volume
            string sosRamDriveLetter = PartitionUtils.GetDrivePath("\\device\\SOSRamDisk");
            // If either drive is missing the check fails, and so the DSP fails
            // IsTorritixPartitionForCloudSos.
            if (string.IsNullOrEmpty(sosRamDriveLetter))
            {
                LogWrapper.Logger.Error("Failed to find the bios connect Ramdisk drive");
                return result;
            }

            string sosWIMFolderPath = Path.Combine(sosRamDriveLetter, "sources");
            string appsFolderPath = Path.Combine(ramDriveLetter, "apps");

            long sourcesFileSize = FileUtils.GetDirectorySize(new DirectoryInfo(sosWIMFolderPath), false);
            long extractedFilesSize = FileUtils.GetDirectorySize(new DirectoryInfo(appsFolderPath), false);
            // Lower bound of the normal range: the sources folder on the SOS RAM disk, plus the
            // apps folder on the system drive, plus the 512 MiB buffer.
            long fileSizeSum = sourcesFileSize + extractedFilesSize + DSP_SIZE_BUFFER;

            // Inclusive at both ends. Example: sources 3 GiB, apps 1 GiB and a 0.5 GiB buffer give
            // 4.5 GiB, so a 6 GiB DSP is in range, while a 10 GiB one, above 9 GiB, is not.
            result = !(dspSize < fileSizeSum || (dspSize > fileSizeSum * 2));
            LogWrapper.Logger.Info(string.Format("Sos wim folder size is {0}, Apps folder size is {1}, DSP partition size is {2} and it is in normal range result is {3}",
                                                    sourcesFileSize, extractedFilesSize, dspSize, result));
            return result;
        }
        #endregion Public members end
    }
}
