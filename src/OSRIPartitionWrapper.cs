/*
 * Lays out the partitions of the target disk from an XML partition schema and records the drive
 * letter each special partition ends up on. The indexer is the entry point. Its first lookup runs
 * CreatePartitions, which finds the schema, picks a disk layout and hands that layout's partition
 * list to RecreatePartitions. There FormatPartitionSchemas and FormatPartitions turn the sizes
 * into bytes before partitions are deleted, kept, shrunk or built over WMI. Results live in static
 * fields, so every instance shares one letter map, one target disk number, one cached USB volume
 * and the two pass flags. In WinRE or non-wiping Cloud SOS a first pass can keep a large enough
 * Image partition and stop early; RestartPartitionRecreatingProcess then clears the map so the
 * next indexer call runs the post pass that builds the rest.
 */
using diskmgmt;
using TorritixExcaliburShare;
using TorritixExcaliburShareWinRE;
using Microsoft.Wim;
using Microsoft.WMI.Storage;
using SOSCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using utilities;

namespace OSRIUtils
{
	public class OSRIPartitionWrapper
	{
		/// <summary>
		/// Raised at each stage and once per partition built, with the index and the total count.
		/// </summary>
		public event OSRIPartitioningEventHandler OnRecreating;
		
		/// <summary>
		/// Sets both pass flags to their first-pass state. ENCULTURE fixes the upper-casing of
		/// schema strings to English rules, so that tests such as "EXPAND" or "CALCULATE" do not
		/// depend on the current culture.
		/// </summary>
		static OSRIPartitionWrapper()
		{
			OSRIPartitionWrapper.ENCULTURE = new CultureInfo("en");
			OSRIPartitionWrapper.s_isPostRecreatingProc = false;
			OSRIPartitionWrapper.s_skipPostRecreatingProcForCloudSos = false;
		}
		
		public OSRIPartitionWrapper()
		{
			// The empty handler keeps the event from ever being null, so the bare Invoke calls in
			// CreatePartitions and RecreatePartitions cannot throw a NullReferenceException.
			this.OnRecreating += this.OSRIPartitionWrapper_OnRecreating;
			// The boot mode is read once, so an instance keeps the mode it was created under for
			// every later pass.
			this.m_bootMode = SOSUtils.SOSBootMode;
		}
		
		/// <summary>
		/// Prepares the second pass. Setting s_isPostRecreatingProc and dropping the letter map
		/// makes the next indexer call rerun CreatePartitions, and RecreatePartitions then builds
		/// the partitions it left out on the first pass. When Cloud SOS wiped the whole disk on the
		/// first pass, this call only resets the skip flag and leaves the existing map in place.
		/// </summary>
		public static void RestartPartitionRecreatingProcess()
		{
			if (SOSUtils.SOSBootMode == SOSBootMode.CLOUD_SOS && OSRIPartitionWrapper.s_skipPostRecreatingProcForCloudSos)
			{
				OSRIPartitionWrapper.s_skipPostRecreatingProcForCloudSos = false;
				LogWrapper.Logger.Info("Partioning - No Need to Restart Partition Recreating Process!");
				return;
			}
			LogWrapper.Logger.Info("Partioning - Restart Partition Recreating Process.");
			OSRIPartitionWrapper.s_isPostRecreatingProc = true;
			if (OSRIPartitionWrapper.s_specialPartitions != null)
			{
				OSRIPartitionWrapper.s_specialPartitions.Clear();
				OSRIPartitionWrapper.s_specialPartitions = null;
			}
		}
		
		/// <summary>
		/// GetOnbox_RequiredSize adds a 3 GiB buffer to this value when RecreatePartitions decides
		/// whether the existing Image partition can be kept. It must be set before the first
		/// indexer call to affect that decision.
		/// </summary>
		public static void SetOnboxCloudRestoreRequitedSize(long lSizeInBytes)
		{
			OSRIPartitionWrapper.s_onboxRequiredSize = lSizeInBytes;
			LogWrapper.Logger.Info(string.Format("Partioning - " + "SetOnboxCloudRestoreRequitedSize = {0} ({1})", lSizeInBytes, FileUtils.GetFileSizeDisplayName(lSizeInBytes)));
		}
		
		/// <summary>
		/// Returns false until a successful CreatePartitions has filled the map, and again after
		/// RestartPartitionRecreatingProcess clears it.
		/// </summary>
		public static bool HasPartition(PartitionType argPartitionType)
		{
			return OSRIPartitionWrapper.s_specialPartitions != null && OSRIPartitionWrapper.s_specialPartitions.ContainsKey(argPartitionType);
		}
		
		/// <summary>
		/// The lookup runs only while the cache is empty, so a cached call leaves diskNo at -1. The
		/// result is empty when the USB disk has no NTFS volume, and null when the disk holding the
		/// drive was never found.
		/// </summary>
		public string GetNTFSVolumeLetterInUSB(string argBootableUSBDriveName, out int diskNo)
		{
			diskNo = -1;
			if (string.IsNullOrEmpty(OSRIPartitionWrapper.s_largestNTFSDriveName))
			{
				diskNo = this.GetLargestNTFSVolumeLetterInUSB(argBootableUSBDriveName);
			}
			return OSRIPartitionWrapper.s_largestNTFSDriveName;
		}
		
		private void OSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
		{
		}
		
		/// <summary>
		/// Lazily recreates the partitions on first access and returns the letter with a root
		/// suffix, for example "D:\". A type missing after a successful run throws rather than
		/// returning null, so callers should test HasPartition first when a partition is optional.
		/// </summary>
		public string this[PartitionType argPartitionType]
		{
			get
			{
				if (OSRIPartitionWrapper.s_specialPartitions == null && !this.CreatePartitions())
				{
					throw new OSRIApplySchemaException("Recreating partition failed.");
				}
				if (OSRIPartitionWrapper.s_specialPartitions == null)
				{
					throw new OSRIApplySchemaException("Recreating partition failed.");
				}
				if (OSRIPartitionWrapper.s_specialPartitions.ContainsKey(argPartitionType))
				{
					return OSRIPartitionWrapper.s_specialPartitions[argPartitionType] + ":\\";
				}
				OSRIApplySchemaException ex = new OSRIApplySchemaException(string.Format("Special partition {0} was not found after the partition recreation.", argPartitionType.ToString()));
				throw ex;
			}
		}
		
		/// <summary>
		/// Runs one full recreation: find the schema, parse it, pick the default disk layout and
		/// recreate its partitions on the chosen disk. A missing schema returns false and leaves
		/// the map as it was.
		/// </summary>
		public bool CreatePartitions()
		{
			LogWrapper.Logger.Info("Partioning - Starts recreating partition.");
			this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Praparing));
			bool result = false;
			string schemaPath = string.Empty;
			this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Translating));
			PartitionManifestParser partitionManifestParser = new PartitionManifestParser();
			if (this.GetLocalSchemaPath(out schemaPath))
			{
				LogWrapper.Logger.Info("Partioning - " + string.Format("Partition schema was downloaded successfully to {0}.", schemaPath));
				partitionManifestParser.Parse(schemaPath, SchemaCondition.None, SchemaMode.None);
			}
			else
			{
				LogWrapper.Logger.Error("Partioning - System didn't find any partition schema, cannot continue without partition schema file.");
				return result;
			}
			int diskLayoutIndex = this.GetDiskLayoutIndex(partitionManifestParser.DisklayoutsData.DisklayoutList);
			// The static map is assigned through the out parameter; a failed run sets it back to
			// null, so the next indexer call recreates again.
			if (this.RecreatePartitions(partitionManifestParser.DisklayoutsData.DisklayoutList[diskLayoutIndex].PartionList, out OSRIPartitionWrapper.s_specialPartitions))
			{
				// The collection is built again from the target disk after Clean. Any of the five
				// labelled partitions found there but still absent from the map is added. The
				// ContainsKey checks keep recorded entries from being overwritten and stop Add
				// from throwing on a duplicate.
				OSRIPartitionCollection.Clean();
				OSRIPartitionCollection osripartitionCollection = new OSRIPartitionCollection((uint)OSRIPartitionWrapper.s_targetDiskNumber);
				if (!OSRIPartitionWrapper.s_specialPartitions.ContainsKey(PartitionType.ESP) && osripartitionCollection.ContainsPartition("ESP"))
				{
					OSRIPartitionWrapper.s_specialPartitions.Add(PartitionType.ESP, osripartitionCollection["ESP"].DriveLetter);
				}
				if (!OSRIPartitionWrapper.s_specialPartitions.ContainsKey(PartitionType.TorritixSupport) && osripartitionCollection.ContainsPartition("DELLSUPPORT"))
				{
					OSRIPartitionWrapper.s_specialPartitions.Add(PartitionType.TorritixSupport, osripartitionCollection["DELLSUPPORT"].DriveLetter);
				}
				if (!OSRIPartitionWrapper.s_specialPartitions.ContainsKey(PartitionType.OSImage) && osripartitionCollection.ContainsPartition("Image"))
				{
					OSRIPartitionWrapper.s_specialPartitions.Add(PartitionType.OSImage, osripartitionCollection["Image"].DriveLetter);
				}
				if (!OSRIPartitionWrapper.s_specialPartitions.ContainsKey(PartitionType.OS) && osripartitionCollection.ContainsPartition("OS"))
				{
					OSRIPartitionWrapper.s_specialPartitions.Add(PartitionType.OS, osripartitionCollection["OS"].DriveLetter);
				}
				if (!OSRIPartitionWrapper.s_specialPartitions.ContainsKey(PartitionType.WinRE) && osripartitionCollection.ContainsPartition("WINRETOOLS"))
				{
					OSRIPartitionWrapper.s_specialPartitions.Add(PartitionType.WinRE, osripartitionCollection["WINRETOOLS"].DriveLetter);
				}
				foreach (PartitionType partitionType in OSRIPartitionWrapper.s_specialPartitions.Keys)
				{
					LogWrapper.Logger.Info("Partioning - " + string.Format("Partition {0}'s letter is {1}.", partitionType.ToString(), OSRIPartitionWrapper.s_specialPartitions[partitionType]));
				}
				result = true;
				return result;
			}
			OSRIPartitionWrapper.s_specialPartitions = null;
			LogWrapper.Logger.Error("Partioning - " + string.Format("Recreate partition failed with disk layout {0} in the partition schema.", diskLayoutIndex));
			return result;
		}
		
		/// <summary>
		/// WinRE and Cloud SOS read the schema from the download folder. Every other mode reads it
		/// from a fixed path on the largest NTFS volume of the USB disk that holds the source
		/// drive. A missing file returns false, but a missing USB volume throws.
		/// </summary>
		private bool GetLocalSchemaPath(out string schemaLocalPath)
		{
			schemaLocalPath = string.Empty;
			if (this.m_bootMode == SOSBootMode.WINRE_SOS || this.m_bootMode == SOSBootMode.CLOUD_SOS)
			{
				schemaLocalPath = Path.Combine(ProgramsInfo.CloudSOSDefaultDownloadPath, this.SCHEMA_PATH_IN_RAM);
				if (!File.Exists(schemaLocalPath))
				{
					return false;
				}
			}
			else
			{
				int usbDiskNumber = -1;
				string sourceDrive = PartitionInfoMng.GetSourceDrive();
				string usbNTFSDriveName = this.GetNTFSVolumeLetterInUSB(sourceDrive, out usbDiskNumber);
				if (string.IsNullOrEmpty(usbNTFSDriveName))
				{
					throw new Exception("System cannot find the Cloud SOS USB while doing cloud restore.");
				}
				schemaLocalPath = Path.Combine(usbNTFSDriveName, "OSRI", "Config", "partition_schema_manifest.xml");
				if (!File.Exists(schemaLocalPath))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Returns the first layout flagged IsDefault. When none is flagged, which includes an
		/// empty list, it returns 0.
		/// </summary>
		private int GetDiskLayoutIndex(List<Disklayout> diskLayouts)
		{
			int defaultIndex = diskLayouts.FindIndex(delegate(Disklayout layout)
			{
				return layout.IsDefault;
			});
			if (defaultIndex <= -1)
			{
				return 0;
			}
			return defaultIndex;
		}
		
		/// <summary>
		/// Example: an on-box requirement of 20 GiB gives 23 GiB, because the constant buffer is 3
		/// GiB.
		/// </summary>
		private ulong GetOnbox_RequiredSize()
		{
			ulong requiredSize = (ulong)OSRIPartitionWrapper.s_onboxRequiredSize + ONBOX_IMAGE_PARTITION_BUFFER_SIZE;
			LogWrapper.Logger.Info("Partioning - System needs to have an Image partition of size " + FileUtils.GetFileSizeDisplayName((long)requiredSize));
			return requiredSize;
		}
		
		/// <summary>
		/// Does the disk work for one pass and returns the letters of the special partitions
		/// through argSpecialPartitions. After normalising the schema it takes one of two branches.
		/// The preserving branch serves WinRE and Cloud SOS without a wipe; the wipe-and-build
		/// branch serves USB SOS and Cloud SOS with a wipe. Any exception, including a duplicate
		/// key added to the map, is logged and turns into false.
		/// </summary>
		private bool RecreatePartitions(List<PartitionSchema> partitionSchemas, out Dictionary<PartitionType, string> argSpecialPartitions)
		{
			bool result = false;
			argSpecialPartitions = new Dictionary<PartitionType, string>();
			try
			{
				// A null disk list or a missing disk choice stops the method before anything on
				// disk changes.
				List<diskmgmt.Disk> allDisks = DiskUtils.GetAllDisks();
				if (allDisks == null)
				{
					LogWrapper.Logger.Info("Partioning - " + string.Format("No disks on the target machine so that the recreation of partition cannot be continued."));
					return false;
				}
				int? chosenDiskNumber = OSRIDiskDetector.CurrentDiskNumber();
				diskmgmt.Disk disk = null;
				if (chosenDiskNumber == null)
				{
					LogWrapper.Logger.Info("Partioning - " + string.Format("No disks are chosen to perform the OSRI."));
					return false;
				}
				// The number from OSRIDiskDetector must match one of the enumerated disks;
				// otherwise nothing is changed.
				for (int j = 0; j < allDisks.Count; j++)
				{
					if ((int)allDisks[j].Number == chosenDiskNumber.Value)
					{
						disk = allDisks[j];
						break;
					}
				}
				if (disk == null)
				{
					LogWrapper.Logger.Error("Partioning - " + string.Format("Unable to find a disk that meets size criteria."));
					return false;
				}
				int diskNumber = (int)disk.Number;
				// Stored statically so CreatePartitions can read this same disk again after the
				// pass.
				OSRIPartitionWrapper.s_targetDiskNumber = diskNumber;
				OSRIPartitionCollection osripartitionCollection = new OSRIPartitionCollection((uint)diskNumber);
				// The WINRETOOLS entry is taken out of the schema, so this method never builds
				// that partition and can only keep an existing one. When no such entry exists,
				// Remove receives null and leaves the list unchanged.
				PartitionSchema partitionSchema = partitionSchemas.FirstOrDefault((PartitionSchema pc) => string.Equals(pc.Label, "WINRETOOLS", StringComparison.InvariantCultureIgnoreCase));
				partitionSchemas.Remove(partitionSchema);
				// Rewrites each schema's FSType and Size in place. FormatPartitions reads those
				// rewritten values back, so the order of these two calls matters.
				this.FormatPartitionSchemas(partitionSchemas, osripartitionCollection);
				long totalDiskSizeInByte = 0L;
				// totalDiskSizeInByte receives the size of a SHRINK entry, which the wipe branch
				// keeps unallocated at the end of the disk.
				List<diskmgmt.Partition> partitionsToBuild = this.FormatPartitions(partitionSchemas, Convert.ToInt64(disk.Size), diskNumber, out totalDiskSizeInByte);
				bool cleanWholeDisk = false;
				if (this.m_bootMode == SOSBootMode.CLOUD_SOS && !OSRIPartitionWrapper.s_isPostRecreatingProc)
				{
					// In Cloud SOS on the first pass, the disk is wiped fully unless both ESP and
					// DELLSUPPORT pass IsTorritixPartitionForCloudSos. The result is also stored
					// so the next RestartPartitionRecreatingProcess call is skipped.
					cleanWholeDisk = (!osripartitionCollection.IsTorritixPartitionForCloudSos("ESP") || !osripartitionCollection.IsTorritixPartitionForCloudSos("DELLSUPPORT"));
					LogWrapper.Logger.Info(string.Format("Should we clean the disk for cloud SOS? {0}", cleanWholeDisk));
				}
				// Assigned on every pass, so any pass that does not wipe resets the flag to false.
				OSRIPartitionWrapper.s_skipPostRecreatingProcForCloudSos = cleanWholeDisk;
				this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Deleting));
				string errorMessage = string.Empty;
				if (this.m_bootMode == SOSBootMode.WINRE_SOS || (this.m_bootMode == SOSBootMode.CLOUD_SOS && !cleanWholeDisk))
				{
					ulong existingImageSize = 0UL;
					ulong onbox_RequiredSize = this.GetOnbox_RequiredSize();
					LogWrapper.Logger.Info("Partioning - OSRI requires Image partition to have at least " + FileUtils.GetFileSizeDisplayName((long)onbox_RequiredSize) + ".");
					if (osripartitionCollection.ContainsPartition("Image"))
					{
						existingImageSize = (ulong)osripartitionCollection["Image"].Size;
						LogWrapper.Logger.Info("Partioning - The total size of existing Image partition is " + FileUtils.GetFileSizeDisplayName((long)existingImageSize));
					}
					else
					{
						LogWrapper.Logger.Info("Partioning - There is no Image partition on target disk.");
					}
					// Collects the partition numbers that RemovePartitionsForRecreating must not
					// delete.
					List<int> preservedPartitionNumbers = new List<int>();
					bool imageKept = false;
					// Walking backwards lets RemoveAt(k) drop a schema entry without shifting the
					// entries still to be visited. A schema entry removed here is one whose
					// existing partition is kept and mapped instead of being rebuilt.
					for (int k = partitionsToBuild.Count - 1; k >= 0; k--)
					{
						// This test does not depend on k. The Contains guard makes it add
						// WINRETOOLS at most once, and only on the first pass when an Image
						// partition already holds at least the required size.
						if (osripartitionCollection.ContainsPartition("WINRETOOLS") && !preservedPartitionNumbers.Contains(osripartitionCollection["WINRETOOLS"].PartitionIndex) && !OSRIPartitionWrapper.s_isPostRecreatingProc)
						{
							if (osripartitionCollection.ContainsPartition("Image") && onbox_RequiredSize <= existingImageSize)
							{
								argSpecialPartitions.Add(PartitionType.WinRE, osripartitionCollection["WINRETOOLS"].DriveLetter);
								preservedPartitionNumbers.Add(osripartitionCollection["WINRETOOLS"].PartitionIndex);
								LogWrapper.Logger.Info("Partioning - WINRETOOLS will not be changed as the image partition has no change.");
							}
						}
						if (string.Compare(partitionsToBuild[k].Label, "DELLSUPPORT", true) == 0)
						{
							if (osripartitionCollection.ContainsPartition("DELLSUPPORT"))
							{
								partitionsToBuild.RemoveAt(k);
								argSpecialPartitions.Add(PartitionType.TorritixSupport, osripartitionCollection["DELLSUPPORT"].DriveLetter);
								preservedPartitionNumbers.Add(osripartitionCollection["DELLSUPPORT"].PartitionIndex);
								LogWrapper.Logger.Info("Partioning - DSP has been removed from partition sehema.");
							}
						}
						else if (string.Compare(partitionsToBuild[k].Label, "ESP", true) == 0)
						{
							if (osripartitionCollection.ContainsPartition("ESP"))
							{
								partitionsToBuild.RemoveAt(k);
								argSpecialPartitions.Add(PartitionType.ESP, osripartitionCollection["ESP"].DriveLetter);
								preservedPartitionNumbers.Add(osripartitionCollection["ESP"].PartitionIndex);
								LogWrapper.Logger.Info("Partioning - ESP has been removed from partition sehema.");
							}
						}
						else if (string.Compare(partitionsToBuild[k].Label, "Image", true) == 0)
						{
							// Image is kept when it already has room and the support partition
							// exists, or on the post pass in any case, where the first pass is
							// expected to have left it. Example: a 25 GiB Image against 23 GiB
							// required is kept; a 20 GiB one fails the test and is rebuilt.
							if ((onbox_RequiredSize <= existingImageSize && osripartitionCollection.ContainsPartition("DELLSUPPORT")) || OSRIPartitionWrapper.s_isPostRecreatingProc)
							{
								partitionsToBuild.RemoveAt(k);
								argSpecialPartitions.Add(PartitionType.OSImage, osripartitionCollection["Image"].DriveLetter);
								preservedPartitionNumbers.Add(osripartitionCollection["Image"].PartitionIndex);
								imageKept = true;
								LogWrapper.Logger.Info("Partioning - Image has been removed from partition sehema.");
							}
						}
						else if (string.Compare(partitionsToBuild[k].Label, "OS", true) == 0 && this.m_bootMode == SOSBootMode.WINRE_SOS && CloudOSRIWrapper.Instance.IsInplaceBackup)
						{
							// With an in-place backup in WinRE, the OS partition is kept but not
							// mapped here; CreatePartitions later maps it by label.
							partitionsToBuild.RemoveAt(k);
							preservedPartitionNumbers.Add(osripartitionCollection["OS"].PartitionIndex);
							LogWrapper.Logger.Info("Partioning - OS has been removed from partition sehema.");
						}
					}
					// On the first pass OS and MSR survive the deletion even when the schema would
					// rebuild them. The post pass preserves only what the loop above chose.
					if (!OSRIPartitionWrapper.s_isPostRecreatingProc)
					{
						if (osripartitionCollection.ContainsPartition("OS"))
						{
							preservedPartitionNumbers.Add(osripartitionCollection["OS"].PartitionIndex);
						}
						if (osripartitionCollection.ContainsPartition("MSR"))
						{
							preservedPartitionNumbers.Add(osripartitionCollection["MSR"].PartitionIndex);
						}
					}
					// Every other partition on the disk is deleted, including an old WINRETOOLS or
					// Image that failed the size test.
					this.RemovePartitionsForRecreating((uint)diskNumber, preservedPartitionNumbers);
					// When the Image is kept on the first pass, the method returns early with the
					// letters gathered so far. Building the remaining partitions waits for
					// RestartPartitionRecreatingProcess and the post pass.
					if (imageKept && !OSRIPartitionWrapper.s_isPostRecreatingProc)
					{
						LogWrapper.Logger.Info("Partioning - System will be pending for OSRI download and them to process partition recreation.");
						if (osripartitionCollection.ContainsPartition("OS"))
						{
							argSpecialPartitions.Add(PartitionType.OS, osripartitionCollection["OS"].DriveLetter);
						}
						result = true;
						return result;
					}
					// Read again because partitions were just deleted.
					OSRIPartitionCollection.Clean();
					osripartitionCollection = new OSRIPartitionCollection((uint)diskNumber);
					LogWrapper.Logger.Info("Partioning - " + string.Format("System's got {0} partitions from schema, and is going to format disk {1} in order to recreate these partitions on it.", partitionsToBuild.Count, diskNumber));
					string newLetter = string.Empty;
					long preCreatingOffset = 0L;
					// First pass only: make the free space match what the partitions from
					// preCreatingOffset onward need; equal sizes need no change. Example: with 50
					// GiB free and 20 GiB needed, a 30 GiB temporary primary partition takes the
					// surplus and exactly 20 GiB stays free. With 10 GiB free, unpreserved
					// partitions before the offset are deleted first, and if the disk is still
					// short, the last basic-data partition is shrunk by the gap.
					if (!OSRIPartitionWrapper.s_isPostRecreatingProc)
					{
						preCreatingOffset = this.GetPreCreatingOffset(partitionsToBuild);
						long preCreatingSpaceInBytes = this.GetPreCreatingSpaceInBytes(partitionsToBuild, preCreatingOffset);
						long unallocatedSize = osripartitionCollection.GetUserAffectedUnallocatedFreeSpaceSizeInBytes();
						LogWrapper.Logger.Info("Partioning - " + string.Format("lngUnallocatedSize: {0}, lngPreCreatingTotalRequiredSize: {1}", unallocatedSize, preCreatingSpaceInBytes));
						if (unallocatedSize > preCreatingSpaceInBytes)
						{
							LogWrapper.Logger.Info("Partioning - Now creating temporary partition.");
							PartitionUtils.CreatePrimaryPartition((uint)diskNumber, (ulong)(unallocatedSize - preCreatingSpaceInBytes), true, 0UL);
						}
						else if (unallocatedSize < preCreatingSpaceInBytes)
						{
							// unallocatedSize is passed by ref and comes back larger by the size of every
							// partition deleted, so it must be compared with the requirement
							// again.
							this.RemovePreCreatingPartitions((uint)diskNumber, (ulong)preCreatingOffset, preservedPartitionNumbers, ref unallocatedSize);
							if (unallocatedSize < preCreatingSpaceInBytes)
							{
								this.ShrinkFromTheLastBasicDataPartition((uint)diskNumber, (ulong)preCreatingOffset, preCreatingSpaceInBytes - unallocatedSize);
							}
							else if (unallocatedSize > preCreatingSpaceInBytes)
							{
								LogWrapper.Logger.Info("Partioning - Now creating temporary partition.");
								PartitionUtils.CreatePrimaryPartition((uint)diskNumber, (ulong)(unallocatedSize - preCreatingSpaceInBytes), true, 0UL);
							}
						}
					}
					// On the first pass only schema partitions at or after preCreatingOffset are
					// built here. The post pass builds everything left in partitionsToBuild.
					for (int l = 0; l < partitionsToBuild.Count; l++)
					{
						if (OSRIPartitionWrapper.s_isPostRecreatingProc || partitionsToBuild[l].Offset >= preCreatingOffset)
						{
							this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(l, partitionsToBuild.Count));
							bool assignLetter = false;
							if (string.IsNullOrEmpty(partitionsToBuild[l].Label))
							{
								LogWrapper.Logger.Warn("Partioning - System found that one partition in schema doesn't have its label specified.");
							}
							else if (this.IsSpecialPartition(partitionsToBuild[l]))
							{
								assignLetter = true;
								LogWrapper.Logger.Info("Partioning - " + string.Format("System will assign letter for partition {0}.", partitionsToBuild[l].Label));
							}
							else
							{
								LogWrapper.Logger.Info("Partioning - " + string.Format("System will not assign letter for partition {0}, because it was not viewed as a special partition.", partitionsToBuild[l].Label));
							}
							// The last partition is given 0 instead of its schema size, unlike the
							// wipe branch below, which computes a byte count for it.
							ulong allocatedSpace = (ulong)partitionsToBuild[l].Size;
							if (l == partitionsToBuild.Count - 1)
							{
								allocatedSpace = 0UL;
							}
							// This branch passes false for convertToGpt, where the wipe branch
							// passes true.
							this.BuildPartition(partitionsToBuild[l], partitionsToBuild[l].FileSystem != FileSystem.RAW, assignLetter, allocatedSpace, ref newLetter, false);
							if (assignLetter)
							{
								// Labels without a PartitionType mapping get a letter but no map
								// entry. Add throws if the type is already mapped, for example by
								// a preserved partition, and the catch below then fails the pass.
								PartitionType partitionType = PartitionInfoMng.GetPartitionType(partitionsToBuild[l].Label);
								if (partitionType != PartitionType.Unknown)
								{
									if (argSpecialPartitions == null)
									{
										argSpecialPartitions = new Dictionary<PartitionType, string>();
									}
									argSpecialPartitions.Add(partitionType, newLetter);
								}
								// Advances the letter by one character, so "E" becomes "F".
								// BuildPartition overwrites it whenever it formats a partition and
								// assigns a letter.
								if (!string.IsNullOrEmpty(newLetter))
								{
									newLetter = Convert.ToString((char)(newLetter[0] + '\u0001'));
								}
							}
							LogWrapper.Logger.Info("Partioning - OSRI has successfully created partition " + partitionsToBuild[l].Label + " on drive " + newLetter + " for on-box cloud restore process.");
						}
					}
					// Read again so the collection reflects the layout just built.
					OSRIPartitionCollection.Clean();
					osripartitionCollection = new OSRIPartitionCollection((uint)diskNumber);
					LogWrapper.Logger.Info("Partioning - OSRI has finished the process on disk partitioning for on-box cloud restore.");
				}
				else if (this.m_bootMode == SOSBootMode.USB_SOS || (this.m_bootMode == SOSBootMode.CLOUD_SOS && cleanWholeDisk))
				{
					LogWrapper.Logger.Info("Partioning - " + string.Format("System's got {0} partitions from schema, and is going to format disk {1} in order to recreate these partitions on it.", partitionsToBuild.Count, diskNumber));
					// The whole disk is cleared first, and a failure stops the method before any
					// partition is built.
					if (!this.FullyDeleteDisk(diskNumber, out errorMessage))
					{
						LogWrapper.Logger.Error("Partioning - " + errorMessage);
						result = false;
						return result;
					}
					string newLetter = string.Empty;
					// Every schema partition is built in order, and no existing partition
					// survives.
					for (int m = 0; m < partitionsToBuild.Count; m++)
					{
						this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(m, partitionsToBuild.Count));
						bool assignLetter = false;
						if (string.IsNullOrEmpty(partitionsToBuild[m].Label))
						{
							LogWrapper.Logger.Warn("Partioning - System found that one partition in schema doesn't have its label specified.");
						}
						else if (this.IsSpecialPartition(partitionsToBuild[m]))
						{
							assignLetter = true;
							LogWrapper.Logger.Info("Partioning - " + string.Format("System will assign letter for partition {0}.", partitionsToBuild[m].Label));
						}
						else
						{
							LogWrapper.Logger.Info("Partioning - " + string.Format("System will not assign letter for partition {0}, because it was not viewed as a special partition.", partitionsToBuild[m].Label));
						}
						ulong allocatedSpace = (ulong)partitionsToBuild[m].Size;
						// The last partition takes whatever the disk still has free, less the
						// SHRINK reserve. Example: 300 GiB still free with a 10 GiB SHRINK entry
						// gives 290 GiB, leaving 10 GiB unallocated.
						if (m == partitionsToBuild.Count - 1)
						{
							allocatedSpace = DiskUtils.GetDiskFreeSizeInBytes((uint)diskNumber) - (ulong)totalDiskSizeInByte;
						}
						this.BuildPartition(partitionsToBuild[m], partitionsToBuild[m].FileSystem != FileSystem.RAW, assignLetter, allocatedSpace, ref newLetter, true);
						if (assignLetter)
						{
							PartitionType partitionType = PartitionInfoMng.GetPartitionType(partitionsToBuild[m].Label);
							if (partitionType != PartitionType.Unknown)
							{
								if (argSpecialPartitions == null)
								{
									argSpecialPartitions = new Dictionary<PartitionType, string>();
								}
								argSpecialPartitions.Add(partitionType, newLetter);
							}
							if (!string.IsNullOrEmpty(newLetter))
							{
								newLetter = Convert.ToString((char)(newLetter[0] + '\u0001'));
							}
						}
					}
				}
				// The final progress event carries an index equal to the count. It is also raised
				// when neither branch matched the boot mode; that case changes no partitions and
				// still returns true.
				this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(partitionsToBuild.Count, partitionsToBuild.Count));
				result = true;
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("Partioning - " + ex.Message);
				LogWrapper.Logger.Error(ex.Source);
				LogWrapper.Logger.Error(ex.StackTrace);
			}
			finally
			{
				// Resetting in finally keeps a failed post pass from leaving the next run in post
				// mode.
				OSRIPartitionWrapper.s_isPostRecreatingProc = false;
			}
			return result;
		}
		
		/// <summary>
		/// Normalises each schema in place. FSType becomes a FileSystem name, and Size becomes a
		/// byte-count string that FormatPartitions parses with Convert.ToInt64. The return value is
		/// the summed size, plus a 64 GiB floor when any EXPAND entry exists. A non-SHRINK entry
		/// with neither a GUID nor a known Type throws OSRIBlankSchemaException.
		/// </summary>
		private long FormatPartitionSchemas(List<PartitionSchema> partitionSchemas, OSRIPartitionCollection diskPartitions = null)
		{
			PartitionCalculatingSettingReader partitionCalculatingSettingReader = new PartitionCalculatingSettingReader(diskPartitions);
			long totalSize = 0L;
			bool hasExpand = false;
			for (int i = 0; i < partitionSchemas.Count; i++)
			{
				string fileSystemType = this.ToFileSystemTypeString(partitionSchemas[i].FSType);
				bool isBufferSize = false;
				long size = this.ToStorageSize(partitionSchemas[i].Size, out isBufferSize);
				string guid = (partitionSchemas[i].GUID == null) ? string.Empty : partitionSchemas[i].GUID;
				string label = (partitionSchemas[i].Label == null) ? string.Empty : partitionSchemas[i].Label;
				string type = (partitionSchemas[i].Type == null) ? string.Empty : partitionSchemas[i].Type.ToUpper(OSRIPartitionWrapper.ENCULTURE);
				string kind = (partitionSchemas[i].Kind == null) ? string.Empty : partitionSchemas[i].Kind.ToUpper(OSRIPartitionWrapper.ENCULTURE);
				// A blank GUID is derived from the upper-cased Type; for example, "Primary"
				// becomes PRIMARY and gets that type's GUID.
				if (guid == string.Empty)
				{
					guid = this.MatchPartitionTypeID(type);
				}
				// An unlabelled CALCULATE entry must be RAW and takes the total memory size times
				// ONE_MB. A labelled one uses MatchPartitionSize only when no Weight is given. It
				// replaces an empty or zero size, or adds to a size that starts with "+". Example:
				// "+500MB" with a matched 20 GiB gives 20 GiB plus 500 MB, while an explicit
				// "30GB" stays 30 GB.
				if (kind == "CALCULATE")
				{
					if (label == string.Empty)
					{
						if (!(fileSystemType.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "RAW"))
						{
							throw new OSRIBlankSchemaException("Label", "Calculate");
						}
						size = (long)SystemInfo.GetTotalMemSize() * SizeValueConst.ONE_MB;
					}
					else
					{
						long calculatedSize = 0L;
						if (partitionCalculatingSettingReader.MatchPartitionSize(label, out calculatedSize) && ((!isBufferSize && size == 0L && string.IsNullOrEmpty(partitionSchemas[i].Weight)) || (isBufferSize && string.IsNullOrEmpty(partitionSchemas[i].Weight))))
						{
							if (isBufferSize)
							{
								size += calculatedSize;
							}
							else
							{
								size = calculatedSize;
							}
						}
					}
				}
				else if (kind == "EXPAND")
				{
					// EXPAND only sets a flag here; FormatPartitions sets the real size from what
					// the disk has left.
					hasExpand = true;
				}
				totalSize += size;
				if (fileSystemType == string.Empty)
				{
					throw new OSRIBlankSchemaException("FSType", kind);
				}
				if (kind != "SHRINK" && guid == string.Empty)
				{
					throw new OSRIBlankSchemaException("GUID", kind);
				}
				partitionSchemas[i].FSType = fileSystemType;
				// FormatPartitions parses these written-back values, so it must run after this
				// method.
				partitionSchemas[i].Size = size.ToString();
			}
			if (hasExpand)
			{
				totalSize += this.GetMinimalExpandSizeInBytes();
			}
			return totalSize;
		}
		
		/// <summary>
		/// Turns normalised schemas into partition objects in schema order. SHRINK entries are left
		/// out, and the last one's size is reported through argRemainUnallocated. EXPAND partitions
		/// then share the disk bytes the schema does not claim, and every partition gets a running
		/// offset from zero.
		/// </summary>
		private List<diskmgmt.Partition> FormatPartitions(List<PartitionSchema> partitionSchemas, long argTotalDiskSizeInByte, int argDiskNumber, out long argRemainUnallocated)
		{
			argRemainUnallocated = 0L;
			List<diskmgmt.Partition> partitions = new List<diskmgmt.Partition>();
			PartitionCalculatingSettingReader partitionCalculatingSettingReader = new PartitionCalculatingSettingReader(null);
			long totalSchemaSize = 0L;
			List<int> expandIndexes = new List<int>();
			for (int i = 0; i < partitionSchemas.Count; i++)
			{
				bool bootable = false;
				string driveLetter = string.Empty;
				string fileSystem = partitionSchemas[i].FSType;
				long size = Convert.ToInt64(partitionSchemas[i].Size);
				string guid = (partitionSchemas[i].GUID == null) ? string.Empty : partitionSchemas[i].GUID;
				string label = (partitionSchemas[i].Label == null) ? string.Empty : partitionSchemas[i].Label;
				long offset = -1L;
				int index = (partitionSchemas[i].Index == null) ? -1 : Convert.ToInt32(partitionSchemas[i].Index);
				long freespace = size;
				ManagementObject partitionObject = null;
				ManagementObject diskObject = null;
				string type = (partitionSchemas[i].Type == null) ? string.Empty : partitionSchemas[i].Type.ToUpper(OSRIPartitionWrapper.ENCULTURE);
				string kind = (partitionSchemas[i].Kind == null) ? string.Empty : partitionSchemas[i].Kind.ToUpper(OSRIPartitionWrapper.ENCULTURE);
				if (guid == string.Empty)
				{
					guid = this.MatchPartitionTypeID(type);
				}
				if (kind == "EXPAND")
				{
					expandIndexes.Add(i);
				}
				// SHRINK and EXPAND sizes count toward the total as well, so an EXPAND entry's own
				// schema size is taken out of the remainder before it is split.
				totalSchemaSize += freespace;
				if (kind == "SHRINK")
				{
					argRemainUnallocated = freespace;
				}
				else
				{
					diskmgmt.Partition partition = new diskmgmt.Partition(bootable, argDiskNumber, driveLetter, fileSystem, size, guid, label, offset, index, freespace, guid, partitionObject, diskObject);
					partitions.Add(partition);
				}
			}
			if (expandIndexes.Count > 0)
			{
				// Example: a 1000 GB disk with 100 GB claimed leaves 900 GB. A first EXPAND with
				// Weight "50%" gets 450 GB, and the last EXPAND gets the other 450 GB. The last
				// one always takes what is left, so its Weight has no effect.
				long remainder = argTotalDiskSizeInByte - totalSchemaSize;
				long assignedSize = 0L;
				for (int j = 0; j < expandIndexes.Count; j++)
				{
					// A schema index and a list index differ by the number of SHRINK entries
					// before it, because those were never added. Example: an EXPAND at schema
					// index 3 after one SHRINK is partitions[2].
					int partitionIndex = expandIndexes[j] - partitionSchemas.Take(expandIndexes[j]).Count((PartitionSchema ps) => string.Equals(ps.Kind, "SHRINK", StringComparison.InvariantCultureIgnoreCase));
					if (j == expandIndexes.Count - 1)
					{
						partitions[partitionIndex].Size = remainder - assignedSize;
						partitions[partitionIndex].Freespace = partitions[partitionIndex].Size;
					}
					else
					{
						float weight = this.ToWeightValue(partitionSchemas[expandIndexes[j]].Weight);
						partitions[partitionIndex].Size = Convert.ToInt64(remainder * weight);
						partitions[partitionIndex].Freespace = partitions[partitionIndex].Size;
						assignedSize += partitions[partitionIndex].Size;
					}
				}
			}
			// Offsets are cumulative schema sizes from 0; sizes of 100 MB and 16 MB give offsets 0
			// and 100 MB. GetPreCreatingOffset and the build loop compare against these values.
			long nextOffset = 0L;
			for (int k = 0; k < partitions.Count; k++)
			{
				partitions[k].Offset = nextOffset;
				nextOffset += partitions[k].Size;
			}
			return partitions;
		}
		
		/// <summary>
		/// Creates one partition with the helper that matches its GPT type, then formats it and,
		/// when asked, assigns the next free letter through argNewLetter. An unsupported type is
		/// logged and then throws like any other failed creation, because no partition exists. An
		/// unformatted partition never gets a letter. A failed assignment is only logged and leaves
		/// argNewLetter holding the letter that was tried.
		/// </summary>
		private void BuildPartition(diskmgmt.Partition argPartition, bool argFormat, bool argAssignLetter, ulong argAllocatedSpace, ref string argNewLetter, bool convertToGpt = true)
		{
			diskmgmt.Partition partition = null;
			if (argPartition.GptType == GptType.EFI)
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "Now creating EFI partition for {0}.", argPartition.Label));
				partition = PartitionUtils.CreateEFIPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt, 0UL);
			}
			else if (argPartition.GptType == GptType.MSReserved)
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "Now creating MSR partition for {0}.", argPartition.Label));
				partition = PartitionUtils.CreateMSRPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt, 0UL);
			}
			else if (argPartition.GptType == GptType.Basic)
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "Now creating primary partition for {0}.", argPartition.Label));
				partition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt, 0UL);
			}
			else if (argPartition.GptType == GptType.Recovery || argPartition.GptType == GptType.Microsoft_Recovery)
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "Now creating recovery partition for {0}.", argPartition.Label));
				partition = PartitionUtils.CreateRecoveryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt, 0UL);
			}
			else if (argPartition.FileSystem == FileSystem.RAW)
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "Now creating primary (RAW) partition for {0}.", argPartition.Label));
				partition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt, 0UL);
			}
			else
			{
				LogWrapper.Logger.Error(string.Format("Partioning - " + "Partition type {0} is not supported yet.", argPartition.GptType.ToString()));
			}
			if (partition == null)
			{
				throw new Exception(string.Format("Create partition {0} failed in disk {1}.", argPartition.Label, argPartition.DiskIndex));
			}
			if (argFormat)
			{
				partition.Format(argPartition.FileSystem, argPartition.Label, true);
				if (argAssignLetter)
				{
					LogWrapper.Logger.Info(string.Format("Partioning - " + "System is assigning letter for {0} partition.", argPartition.Label));
					argNewLetter = PartitionUtils.GetNextAvailableDriveLetter();
					LogWrapper.Logger.Info(string.Format("Partioning - " + "System is going to assign letter {0} for {1} partition.", argNewLetter, argPartition.Label));
					if (!partition.AssignLetter(argNewLetter))
					{
						LogWrapper.Logger.Error(string.Format("Partioning - " + "System was failed to assign letter {0} for {1} partition.", argNewLetter, argPartition.Label));
					}
				}
			}
		}
		
		/// <summary>
		/// Maps names case-insensitively, so "ntfs" gives "NTFS". Blank or unknown input gives
		/// "Unknown", never an empty string.
		/// </summary>
		private string ToFileSystemTypeString(string argFileSystemTypeSchema)
		{
			if (string.IsNullOrEmpty(argFileSystemTypeSchema))
			{
				return FileSystem.Unknown.ToString();
			}
			string fileSystemType = argFileSystemTypeSchema.ToUpper(OSRIPartitionWrapper.ENCULTURE);
			if (fileSystemType == "EXFAT")
			{
				return FileSystem.exFAT.ToString();
			}
			if (fileSystemType == "FAT")
			{
				return FileSystem.FAT.ToString();
			}
			if (fileSystemType == "FAT32")
			{
				return FileSystem.FAT32.ToString();
			}
			if (fileSystemType == "NTFS")
			{
				return FileSystem.NTFS.ToString();
			}
			if (fileSystemType == "REFS")
			{
				return FileSystem.REFS.ToString();
			}
			if (fileSystemType == "RAW")
			{
				return FileSystem.RAW.ToString();
			}
			return FileSystem.Unknown.ToString();
		}
		
		/// <summary>
		/// Parses sizes such as "1.5GB", "512M" or "+500MB" into bytes; a leading "+" sets
		/// argIsBufferSize and is dropped. Worked case: in "1.5GB" the first character that is
		/// neither a digit nor a dot sits at index 3, so the number is 1.5, the unit is GB, and the
		/// result is 1.5 times ONE_GB.
		/// </summary>
		private long ToStorageSize(string argSizeName, out bool argIsBufferSize)
		{
			argIsBufferSize = false;
			if (string.IsNullOrEmpty(argSizeName))
			{
				return 0L;
			}
			argSizeName = argSizeName.Trim();
			if (argSizeName.StartsWith("+"))
			{
				argIsBufferSize = true;
				argSizeName = argSizeName.Substring(1);
				if (argSizeName == string.Empty)
				{
					return 0L;
				}
			}
			long result;
			try
			{
				Regex regex = new Regex("[^\\d.]");
				int unitIndex = regex.IsMatch(argSizeName) ? regex.Match(argSizeName).Index : -1;
				// A bare number must be an integer: "1.5" reaches Convert.ToInt64, throws, and the
				// catch returns 0.
				if (unitIndex < 0)
				{
					result = Convert.ToInt64(argSizeName);
				}
				else
				{
					// A unit with no number before it, such as "GB", gives 0.
					if (unitIndex <= 0 || unitIndex >= argSizeName.Length)
					{
						return 0L;
					}
					string number = argSizeName.Substring(0, unitIndex);
					string unit = argSizeName.Substring(unitIndex).ToUpper(OSRIPartitionWrapper.ENCULTURE);
					double size = Convert.ToDouble(number);
					// An unrecognised unit leaves the number unscaled, so it is taken as bytes.
					if (unit == "G" || unit == "GB")
					{
						size *= SizeValueConst.ONE_GB;
					}
					else if (unit == "K" || unit == "KB")
					{
						size *= SizeValueConst.ONE_KB;
					}
					else if (unit == "M" || unit == "MB")
					{
						size *= SizeValueConst.ONE_MB;
					}
					else if (unit == "T" || unit == "TB")
					{
						size *= SizeValueConst.ONE_TB;
					}
					result = (long)size;
				}
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("Partioning - " + string.Format("Error while converting partition size {0} from schema. Error: {1}", argSizeName, ex.Message));
				result = 0L;
			}
			return result;
		}
		
		/// <summary>
		/// Reads a percentage as a fraction, so "25%" gives 0.25. Text without '%', with '%' first,
		/// or that fails to parse gives 0, so an unweighted EXPAND that is not the last gets no
		/// space.
		/// </summary>
		private float ToWeightValue(string argWeightName)
		{
			if (string.IsNullOrEmpty(argWeightName))
			{
				return 0f;
			}
			float result;
			try
			{
				int percentIndex = argWeightName.IndexOf('%');
				if (percentIndex > 0)
				{
					result = Convert.ToSingle(argWeightName.Substring(0, percentIndex)) / 100f;
				}
				else
				{
					result = 0f;
				}
			}
			catch
			{
				result = 0f;
			}
			return result;
		}
		
		/// <summary>
		/// Maps an upper-cased Type name to a GPT type GUID. Any other name yields an empty string,
		/// which FormatPartitionSchemas rejects unless the entry is SHRINK. GetPreCreatingOffset
		/// and ShrinkFromTheLastBasicDataPartition compare against the PRIMARY value.
		/// </summary>
		private string MatchPartitionTypeID(string argPartitionTypeName)
		{
			if (argPartitionTypeName == "PRIMARY")
			{
				return "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
			}
			if (argPartitionTypeName == "RECOVERY")
			{
				return "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";
			}
			if (argPartitionTypeName == "RESERVED")
			{
				return "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
			}
			if (argPartitionTypeName == "SYSTEM")
			{
				return "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
			}
			return string.Empty;
		}
		
		/// <summary>
		/// 64 GiB, added to the schema total when any EXPAND entry exists.
		/// </summary>
		private long GetMinimalExpandSizeInBytes()
		{
			return 68719476736L;
		}
		
		/// <summary>
		/// Turns a ClearDisk failure into a message for the caller to log.
		/// </summary>
		private bool FullyDeleteDisk(int argDiskNumber, out string argMessage)
		{
			argMessage = string.Empty;
			if (!DiskUtils.ClearDisk(argDiskNumber))
			{
				argMessage = string.Format("System was failed to fully clean target disk {0}.", argDiskNumber);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Deletes every partition on the disk whose number is not excluded. The excluded numbers
		/// come from OSRIPartitionCollection's PartitionIndex values, so they must match WMI's
		/// PartitionNumber.
		/// </summary>
		private void RemovePartitionsForRecreating(uint diskNumber, List<int> excludedPartitionNumbers)
		{
			foreach (Microsoft.WMI.Storage.MSFT_PARTITION msft_PARTITION in Microsoft.WMI.Storage.MSFT_PARTITION.GetInstances())
			{
				if (msft_PARTITION.DiskNumber == diskNumber && !excludedPartitionNumbers.Contains((int)msft_PARTITION.PartitionNumber))
				{
					LogWrapper.Logger.Info(string.Format("Partioning - " + "System is deleting partition {0}, Letter={1}.", msft_PARTITION.PartitionNumber, msft_PARTITION.DriveLetter));
					ManagementBaseObject managementBaseObject = null;
					msft_PARTITION.DeleteObject(ref managementBaseObject);
					LogWrapper.Logger.Info("Partioning - " + "System has deleted partition.");
				}
			}
		}
		
		/// <summary>
		/// Only these label and GPT type pairs get a letter, with labels compared without regard to
		/// case. Image and the support partition must be of type Recovery, not Microsoft_Recovery,
		/// to qualify.
		/// </summary>
		private bool IsSpecialPartition(diskmgmt.Partition argPartition)
		{
			if (argPartition.GptType == GptType.Basic && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "OS".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			if (argPartition.GptType == GptType.EFI && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "ESP".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			if (argPartition.GptType == GptType.MSReserved && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "MSR".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			if (argPartition.GptType == GptType.Recovery && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "WINRETOOLS".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			if (argPartition.GptType == GptType.Recovery && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "Image".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			if (argPartition.GptType == GptType.Recovery && argPartition.Label.ToUpper(OSRIPartitionWrapper.ENCULTURE) == "DELLSUPPORT".ToUpper(OSRIPartitionWrapper.ENCULTURE))
			{
				return true;
			}
			LogWrapper.Logger.Info(string.Format("Partioning - " + "Partition was not seen as a special partition. GPTType: {0}, Label: {1}.", argPartition.GptType.ToString(), argPartition.Label));
			return false;
		}
		
		/// <summary>
		/// Makes two passes over the partition-to-volume links. The first finds the disk that holds
		/// the given letter; the second picks the NTFS volume on that disk with the most free
		/// space. A result such as "E:\" is cached. A volume with zero free space is never chosen,
		/// since only a value strictly above the starting 0 replaces it.
		/// </summary>
		private int GetLargestNTFSVolumeLetterInUSB(string argUSBDriveName)
		{
			string pureVolumeLetter = this.GetPureVolumeLetter(argUSBDriveName);
			int diskNumber = -1;
			Microsoft.WMI.Storage.MSFT_PartitionToVolume.PartitionToVolumeCollection instances = Microsoft.WMI.Storage.MSFT_PartitionToVolume.GetInstances();
			foreach (Microsoft.WMI.Storage.MSFT_PartitionToVolume partitionToVolume in instances)
			{
				string driveLetter = new Microsoft.WMI.Storage.MSFT_Volume(partitionToVolume.Volume).DriveLetter.ToString();
				if (string.Compare(pureVolumeLetter, driveLetter, true) == 0)
				{
					diskNumber = (int)new Microsoft.WMI.Storage.MSFT_PARTITION(partitionToVolume.Partition).DiskNumber;
					break;
				}
			}
			if (diskNumber < 0)
			{
				LogWrapper.Logger.Error("Partioning - System was unable to locate disk of the USB drive.");
			}
			else
			{
				string largestDriveName = string.Empty;
				ulong largestFreeSpace = 0UL;
				foreach (Microsoft.WMI.Storage.MSFT_PartitionToVolume partitionToVolume in instances)
				{
					if ((int)new Microsoft.WMI.Storage.MSFT_PARTITION(partitionToVolume.Partition).DiskNumber == diskNumber)
					{
						Microsoft.WMI.Storage.MSFT_Volume msft_Volume = new Microsoft.WMI.Storage.MSFT_Volume(partitionToVolume.Volume);
						if (msft_Volume.SizeRemaining > largestFreeSpace && string.Compare(msft_Volume.FileSystem, "NTFS", true) == 0)
						{
							largestFreeSpace = msft_Volume.SizeRemaining;
							largestDriveName = msft_Volume.DriveLetter.ToString();
						}
					}
				}
				if (largestDriveName != string.Empty)
				{
					largestDriveName += ":\\";
				}
				OSRIPartitionWrapper.s_largestNTFSDriveName = largestDriveName;
			}
			return diskNumber;
		}
		
		/// <summary>
		/// Cuts the text at the first colon, so "E:\" gives "E". Input without a colon, or with one
		/// in first place, is returned unchanged.
		/// </summary>
		private string GetPureVolumeLetter(string argVolumeLetter)
		{
			int colonIndex = argVolumeLetter.IndexOf(':');
			if (colonIndex > 0)
			{
				return argVolumeLetter.Substring(0, colonIndex);
			}
			return argVolumeLetter;
		}
		
		/// <summary>
		/// Finds the disk by number and reports Size minus AllocatedSize. An unknown number returns
		/// null with a size of 0.
		/// </summary>
		public MSFT_DISK getUnallocatedSize(int diskNo, out ulong UnallocatedSize)
		{
			UnallocatedSize = 0UL;
			foreach (Microsoft.WMI.Storage.MSFT_DISK msft_DISK in Microsoft.WMI.Storage.MSFT_DISK.GetInstances())
			{
				if (msft_DISK.Number == (ulong)diskNo)
				{
					LogWrapper.Logger.Debug(string.Format("Disk Size: {0}, AllocatedSize: {1}", msft_DISK.Size, msft_DISK.AllocatedSize));
					UnallocatedSize = msft_DISK.Size - msft_DISK.AllocatedSize;
					return msft_DISK;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Fills the disk's unallocated space with one NTFS partition labelled Media, assigns it a
		/// letter and copies the icon stamp there. The return code names the step that failed; a
		/// failed letter assignment is only logged and still returns No_Error.
		/// </summary>
		public USB_FAIL_NTFS CreateNTFSPartiton(MSFT_DISK disk)
		{
			LogWrapper.Logger.Info("Partioning - CreatePartition start");
			if (disk == null)
			{
				return USB_FAIL_NTFS.Others;
			}
			// Both values are unsigned, so the check below catches only an exact 0.
			ulong unallocatedSize = disk.Size - disk.AllocatedSize;
			if (unallocatedSize <= 0UL)
			{
				return USB_FAIL_NTFS.No_UnallocatedSize;
			}
			diskmgmt.Partition partition = null;
			// GPT disks pass false and MBR disks pass true as the third argument. Any other
			// partition style creates nothing and returns Create_Partition_Fail.
			if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.GPT)
			{
				partition = PartitionUtils.CreatePrimaryPartition(disk.Number, unallocatedSize, false, 0UL);
			}
			else if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.MBR)
			{
				partition = PartitionUtils.CreatePrimaryPartition(disk.Number, unallocatedSize, true, 0UL);
			}
			if (partition == null)
			{
				return USB_FAIL_NTFS.Create_Partition_Fail;
			}
			if (!partition.Format(FileSystem.NTFS, "Media", true))
			{
				return USB_FAIL_NTFS.Format_Volume_Fail;
			}
			string nextAvailableDriveLetter = PartitionUtils.GetNextAvailableDriveLetter();
			if (!string.IsNullOrEmpty(nextAvailableDriveLetter))
			{
				LogWrapper.Logger.Info(string.Format("Partioning - " + "System is going to assign letter {0} for {1} partition.", nextAvailableDriveLetter, "Media"));
				if (!partition.AssignLetter(nextAvailableDriveLetter))
				{
					LogWrapper.Logger.Error(string.Format("Partioning - " + "System was failed to assign letter {0} for {1} partition.", nextAvailableDriveLetter, "Media"));
				}
			}
			LogWrapper.Logger.Info("Copy icon stamp to new NTFS partition:" + nextAvailableDriveLetter);
			OSRIUtilities.CopyIconStampToPaths(new string[]
			{
				nextAvailableDriveLetter + ":\\"
			});
			return USB_FAIL_NTFS.No_Error;
		}
		
		/// <summary>
		/// Finds the partition behind the given drive letter, shrinks it and fills the freed space
		/// through CreateNTFSPartiton. Partitions of 2 GiB or less are refused. Otherwise
		/// ShrinkPartition receives the size less 2 GiB, so 16 GiB gives 14 GiB. A letter with no
		/// matching volume returns Others.
		/// </summary>
		public USB_FAIL_NTFS ShrinkAndCreatePartition(string argUSBDriveName, MSFT_DISK disk)
		{
			LogWrapper.Logger.Info("Partioning - ShrinkAndCreatePartition start");
			string pureVolumeLetter = this.GetPureVolumeLetter(argUSBDriveName);
			foreach (Microsoft.WMI.Storage.MSFT_PartitionToVolume partitionToVolume in Microsoft.WMI.Storage.MSFT_PartitionToVolume.GetInstances())
			{
				string driveLetter = new Microsoft.WMI.Storage.MSFT_Volume(partitionToVolume.Volume).DriveLetter.ToString();
				if (string.Compare(pureVolumeLetter, driveLetter, true) == 0)
				{
					Microsoft.WMI.Storage.MSFT_PARTITION msft_PARTITION = new Microsoft.WMI.Storage.MSFT_PARTITION(partitionToVolume.Partition);
					ulong size = msft_PARTITION.Size;
					if (size <= 2147483648UL)
					{
						return USB_FAIL_NTFS.Size_Not_Supported;
					}
					if (!PartitionUtils.ShrinkPartition((int)msft_PARTITION.DiskNumber, (int)msft_PARTITION.PartitionNumber, msft_PARTITION.Size - 2147483648UL))
					{
						LogWrapper.Logger.Error("Partioning - " + string.Format("Failed to shrink partition {0} of disk {1} ", msft_PARTITION.PartitionNumber, msft_PARTITION.DiskNumber));
						return USB_FAIL_NTFS.Shrink_Partition_Fail;
					}
					// The disk is read again, since the one passed in was read before the shrink.
					return this.CreateNTFSPartiton(this.getUnallocatedSize((int)msft_PARTITION.DiskNumber, out size));
				}
			}
			return USB_FAIL_NTFS.Others;
		}
		
		/// <summary>
		/// Returns the schema offset of the first partition whose GUID is not the PRIMARY one and
		/// that follows at least one PRIMARY partition. Example: for ESP, MSR, OS and Image it
		/// returns the offset of Image. With no such partition it returns 0, so every partition
		/// counts as pre-created.
		/// </summary>
		private long GetPreCreatingOffset(List<diskmgmt.Partition> partitionsInSchema)
		{
			bool basicDataSeen = false;
			for (int i = 0; i < partitionsInSchema.Count; i++)
			{
				if (basicDataSeen && !Utils.CompareGuids(partitionsInSchema[i].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
				{
					return partitionsInSchema[i].Offset;
				}
				if (Utils.CompareGuids(partitionsInSchema[i].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
				{
					basicDataSeen = true;
				}
			}
			return 0L;
		}
		
		/// <summary>
		/// Sums the schema sizes of partitions at or after the offset; this is the space the first
		/// pass must leave free for them.
		/// </summary>
		private long GetPreCreatingSpaceInBytes(List<diskmgmt.Partition> partitionsInSchema, long argPreCreatingOffset)
		{
			long spaceInBytes = 0L;
			for (int i = 0; i < partitionsInSchema.Count; i++)
			{
				if (partitionsInSchema[i].Offset >= argPreCreatingOffset)
				{
					spaceInBytes += partitionsInSchema[i].Size;
				}
			}
			return spaceInBytes;
		}
		
		/// <summary>
		/// Deletes unpreserved partitions on the disk that start before preCreatingOffset and adds
		/// each one's size to unallocatedSpace. The WMI byte offset is compared with the schema's
		/// cumulative offset.
		/// </summary>
		private void RemovePreCreatingPartitions(uint diskNumber, ulong preCreatingOffset, List<int> listPreservedPartitions, ref long unallocatedSpace)
		{
			foreach (Microsoft.WMI.Storage.MSFT_PARTITION msft_PARTITION in Microsoft.WMI.Storage.MSFT_PARTITION.GetInstances())
			{
				if (msft_PARTITION.DiskNumber == diskNumber && msft_PARTITION.Offset < preCreatingOffset && !listPreservedPartitions.Contains((int)msft_PARTITION.PartitionNumber))
				{
					LogWrapper.Logger.Info(string.Format("Partioning - " + "System is deleting partition {0}, Letter={1}.", msft_PARTITION.PartitionNumber, msft_PARTITION.DriveLetter));
					ManagementBaseObject managementBaseObject = null;
					unallocatedSpace += (long)msft_PARTITION.Size;
					msft_PARTITION.DeleteObject(ref managementBaseObject);
					LogWrapper.Logger.Info("Partioning - " + "System has deleted partition.");
				}
			}
		}
		
		/// <summary>
		/// Picks the partition of PRIMARY type with the highest offset and resizes it to its size
		/// minus sizeDesired, so 200 GiB with a 20 GiB gap becomes 180 GiB. With no match nothing
		/// happens. A partition at offset 0 is never picked, because the test needs an offset above
		/// the starting 0. The resize result is only logged.
		/// </summary>
		private void ShrinkFromTheLastBasicDataPartition(uint diskNumber, ulong preCreatingOffset, long sizeDesired)
		{
			ulong lastOffset = 0UL;
			Microsoft.WMI.Storage.MSFT_PARTITION lastBasicData = null;
			foreach (Microsoft.WMI.Storage.MSFT_PARTITION partition in Microsoft.WMI.Storage.MSFT_PARTITION.GetInstances())
			{
				if (partition.DiskNumber == diskNumber && Utils.CompareGuids(partition.GptType, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7") && partition.Offset > lastOffset)
				{
					lastOffset = partition.Offset;
					lastBasicData = partition;
				}
			}
			if (lastBasicData != null)
			{
				ManagementBaseObject managementBaseObject = new ManagementObject();
				uint resizeResult = lastBasicData.Resize(lastBasicData.Size - (ulong)sizeDesired, ref managementBaseObject);
				LogWrapper.Logger.Info(string.Format("System has shrunk {0} ({1}) from partition {2}, result = {3}", sizeDesired, FileUtils.GetFileSizeDisplayName(sizeDesired), lastBasicData.DriveLetter, resizeResult));
			}
		}
		
		/// <summary>
		/// English culture used for case conversion of schema strings; set in the static
		/// constructor.
		/// </summary>
		private static CultureInfo ENCULTURE;
		
		/// <summary>
		/// 3 GiB of headroom added to the on-box size when judging whether the Image partition can
		/// be kept.
		/// </summary>
		private const ulong ONBOX_IMAGE_PARTITION_BUFFER_SIZE = 3221225472UL;
		
		private const string LOG_CONTENT_PREFIX = "Partioning - ";
		
		/// <summary>
		/// Maps partition type to drive letter and is shared by every instance. Null means
		/// recreation has not run, has failed, or was reset for the post pass.
		/// </summary>
		private static Dictionary<PartitionType, string> s_specialPartitions;
		
		/// <summary>
		/// Relative to the Cloud SOS download folder; GetLocalSchemaPath builds the USB path
		/// separately.
		/// </summary>
		private readonly string SCHEMA_PATH_IN_RAM = "Config" + Path.DirectorySeparatorChar + "partition_schema_manifest.xml";
		
		private const string SCHEMA_XML_FILE_NAME = "partition_schema_manifest.xml";
		
		private const string NTFS_PARTITION_LABLE = "Media";
		
		/// <summary>
		/// Disk chosen in the last RecreatePartitions run; CreatePartitions reads it back to map
		/// partitions by label.
		/// </summary>
		public static int s_targetDiskNumber;
		
		/// <summary>
		/// Cached root of the largest NTFS volume on the USB disk; once set, later lookups are
		/// skipped.
		/// </summary>
		private static string s_largestNTFSDriveName;
		
		private SOSBootMode m_bootMode;
		
		/// <summary>
		/// Bytes set by SetOnboxCloudRestoreRequitedSize. It stays 0 until then, in which case only
		/// the 3 GiB buffer is required.
		/// </summary>
		private static long s_onboxRequiredSize;
		
		/// <summary>
		/// True during the post pass started by RestartPartitionRecreatingProcess;
		/// RecreatePartitions resets it in its finally block.
		/// </summary>
		private static bool s_isPostRecreatingProc;
		
		/// <summary>
		/// Set when Cloud SOS wipes the disk on the first pass, so the following restart request is
		/// ignored.
		/// </summary>
		private static bool s_skipPostRecreatingProcForCloudSos;
	}
}
