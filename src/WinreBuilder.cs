/*
 * Rebuilds the recovery environment of an installed Windows. It copies winre.wim from the OS
 * partition's System32\Recovery and boot.sdi from the images drive into recovery\windowsre on the
 * WinRE partition, optionally injects the contents of winre_util.zip into the mounted image, then
 * runs the target OS's reagentc.exe to register the image, the boot menu link and the OS loader.
 * The constructor decides once whether the utility is injected, and Build branches on that flag
 * throughout. ShrinkOSPartitionForRE carves a recovery partition out of the OS partition and
 * writes its letter into this instance's partition set, so calling it before Build lets Build use
 * the new partition.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Text;
using System.Diagnostics;
using Microsoft.Dism;
using Microsoft.Wim;
using WmiWrapperLib;
using utilities;
using TorritixEMCDataModel;
using SOSCore;
using TorritixExcaliburShare;
using LogCenter;
using OSRIUtils;
using Unattend_Utils;
using FileUtilities;
using diskmgmt;
using diskmgmt.Wrappers;
using TorritixExcaliburShareWinRE;


namespace OSRIUtils
{
    public class WinreBuilder
    {
        /// <summary>
        /// This is a copy of the caller's CloudOSRIPar, a struct, so the csWinrePartition update
        /// made by ShrinkOSPartitionForRE is seen by this instance's Build but not by the caller.
        /// </summary>
        private CloudOSRIPar _partitions;
        /// <summary>
        /// When true, Build reads boot.sdi under csImageFile and looks for winre_util.zip under
        /// csDsPartition instead of the running system's root.
        /// </summary>
        private bool _selfUpdate;
        private StringBuilder _processOutput;
        /// <summary>
        /// When true, Build neither mounts winre.wim nor touches bootmenu.xml, and a missing
        /// winre_util.zip does not stop the build.
        /// </summary>
        private bool _isRedirectionUtilExcluded;


        /// <summary>
        /// Reads the excluded-apps setting, splits it on the configured separators while dropping
        /// empty pieces, and returns true only if a piece equals ExcaliburAppType.WinreUtility,
        /// ignoring case. Only the whole string is trimmed, so a piece keeps any spaces around it
        /// and then does not match.
        /// </summary>
        private bool IsWinReUtilityExcluded()
        {
            string excaliburAppExcludedList =
                ((SysSettingsParser)CloudSystemSetting.GetInstace()).GetValue(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED, string.Empty).Trim();
            LogWrapper.Logger.Debug($"[WinRE_Builder]: =======excaliburAppExcludedList='{excaliburAppExcludedList}'");
            if (string.IsNullOrWhiteSpace(excaliburAppExcludedList))
            {           
                return false;
            }

            // RemoveEmptyEntries means a setting made only of separators gives an empty list,
            // which the count check turns into false.
            var excecludedAppsList = excaliburAppExcludedList.Split(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (null == excecludedAppsList || 0 >= excecludedAppsList.Count)
            {
                return false;
            }
      
            foreach (var app in excecludedAppsList)
            {
                if (string.Equals(app, ExcaliburAppType.WinreUtility, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Without a WinreTool partition the utility is always treated as excluded; otherwise the
        /// setting decides. The result is logged here and never re-evaluated for this instance.
        /// </summary>
        public WinreBuilder(CloudOSRIPar par, bool selfUpdate = false)
        {
            _partitions = par;
            _selfUpdate = selfUpdate;
            _processOutput = new StringBuilder();
            if (OSRIPartitionWrapper.HasPartition(PartitionType.WinreTool))
            {
                _isRedirectionUtilExcluded = IsWinReUtilityExcluded() ;
            }
            else
            {
                _isRedirectionUtilExcluded = true;
            }

            if (_isRedirectionUtilExcluded)
            {
                LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility will NOT be added into Win RE image file.");
            }
        }

        #region Private
        /// <summary>
        /// process output data event handler
        /// </summary>
        /// <param name="sendingProcess"></param>
        /// <param name="outLine"></param>
        private void OutputDataHandler(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Collect the process output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                // Each non-empty line gets a newline prefix, so the buffer begins with a newline
                // and empty lines are dropped.
                _processOutput.Append(Environment.NewLine + outLine.Data);
            }
        }

        /// <summary>
        /// Opens the BCD store at BCDPath through WMI and takes, among the firmware boot manager
        /// objects, the one whose Id matches a fixed GUID case-insensitively, then returns the Id
        /// of its default-object element. A missing file is only logged and the lookup still goes
        /// ahead. With no matching object or no default element it returns an empty string, and
        /// Build still passes that to reagentc /enable.
        /// </summary>
        private string GetDefaultOSLoaderID(string BCDPath)
        {
            string WinRE_Osguid = string.Empty;
            if (!File.Exists(BCDPath))
            {
                LogWrapper.Logger.Error("Fail to locate BCD store file");
            }

            var bcdStore = new utilities.WmiBcdstore(BCDPath);
            utilities.BCDObject[] boots = bcdStore.EnumerateObjects(utilities.BCDObjectType.BCDOBJECT_TYPE_FIRMWARE_BOOTMGR);
            BCDObject object_boot = null;
            foreach (BCDObject obj in boots)
            {
                if (String.Compare(obj.Id, "{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", true) == 0)
                {
                    object_boot = obj;
                    break;
                }
            }

            if (object_boot == null)
            {
                LogWrapper.Logger.Error("Can't find Windows Boot Manager");
                return WinRE_Osguid;
            }
            else
            {
                BcdObjectElement element = (BcdObjectElement)object_boot.GetElement((uint)utilities.BCDElementType.BOOT_MGR_DEFAULT_OBJECT);
                if (element != null)
                {
                    WinRE_Osguid = element.Id;
                }
            }
            return WinRE_Osguid;
        }   
        #endregion
        /// <summary>
        /// Run winre building task.
        /// </summary>
        /// <returns></returns>
        public bool Build()
        {
            LogWrapper.Logger.Info("[WinRE_Builder]: Build begins.");
            string imagesDrivePath = string.Empty;
            // The images drive follows the SOS boot mode: the USB boot partition, the DS
            // partition, or the drive mapped to the \device\SOSRamDisk device. Any other mode
            // leaves the path empty, and the check below then fails the build.
            if (SOSUtils.SOSBootMode == SOSBootMode.USBMode)
            {
                imagesDrivePath = _partitions.csUSBBootDrive;
            }
            else if(SOSUtils.SOSBootMode == SOSBootMode.DiskMode)
            {
                imagesDrivePath = _partitions.csDsPartition;
            }
            else if(SOSUtils.SOSBootMode == SOSBootMode.RAMMode)
            {
                imagesDrivePath = PartitionUtils.GetDrivePath(@"\device\SOSRamDisk");
                if (string.IsNullOrEmpty(imagesDrivePath))
                {
                    LogWrapper.Logger.Error("Failed to find the Ramdisk drive");
                    return false;
                }
                LogWrapper.Logger.Debug("Ramdisk Path is " + imagesDrivePath);
            }
            // Self-update overrides the boot-mode choice with csImageFile, which is then used as a
            // folder: boot.sdi is read from its sources subfolder.
            if (_selfUpdate)
            {
                imagesDrivePath = _partitions.csImageFile;
            }
            // All four paths are required. csWinrePartition stays empty until the caller or
            // ShrinkOSPartitionForRE sets it.
            if (string.IsNullOrEmpty(_partitions.csOsPartition) || string.IsNullOrEmpty(imagesDrivePath) ||
                string.IsNullOrEmpty(_partitions.csEspPartition) || string.IsNullOrEmpty(_partitions.csWinrePartition))
            {
                LogWrapper.Logger.Error("WINRETOOLS cannot be built.");
                return false;
            }
            try
            {
                // By default the package is looked for at the root of the drive holding the
                // running System32. For example, C:\Windows\System32 gives
                // C:\apps\bin\osri\winre\winre_util.zip.
                string osPartByRuntime = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                if(_selfUpdate)
                {
                    osPartByRuntime = _partitions.csDsPartition;
                }
                string winreUtilPack = Path.Combine(osPartByRuntime, @"apps\bin\osri\winre\winre_util.zip");
                if (!File.Exists(winreUtilPack))
                {
                    LogWrapper.Logger.Error("Could not find WinRE redirection utility package: winre_util.zip");
                    // A missing package stops the build only when the utility is to be injected.
                    if (!_isRedirectionUtilExcluded)
                    {
                        return false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Info($"[WinRE_Builder]: Found WinRE redirection utility package '{winreUtilPack}'.");
                }

                string wimName = @"winre.wim";
                // The source is the OS partition's Windows\System32\Recovery\winre.wim. If it is
                // absent, the copy is skipped and any winre.wim already in the target is the one
                // mounted and registered later.
                string origin_wim = Path.Combine(_partitions.csOsPartition, @"Windows\System32\Recovery", wimName);
                string winrePartarget = @"recovery\windowsre";
                string wim_target = Path.Combine(_partitions.csWinrePartition, winrePartarget, wimName);
                
                if (File.Exists(origin_wim))
                {
                    if (File.Exists(wim_target))
                    {
                        // The current attributes are saved first. Hidden, system, read-only and
                        // not-indexed are then cleared so the copy can overwrite the file, and the
                        // saved set is restored only after a successful copy.
                        FileAttributes attr = File.GetAttributes(wim_target);
                        FileInfo fileInfo = new FileInfo(wim_target);
                        fileInfo.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System
                            | FileAttributes.ReadOnly | FileAttributes.NotContentIndexed);
                        LogWrapper.Logger.Info("Set winre.wim file atttributes:" + wim_target + " -h -s - r -i");
                        if (!FileUtils.CopyFileQuietly(origin_wim, wim_target))
                        {
                            LogWrapper.Logger.Error("Copy winre.wim file failed.");
                            return false;
                        }
                        File.SetAttributes(wim_target, attr);
                        LogWrapper.Logger.Info("Set winre.wim file atttributes:" + wim_target);
                    }
                    else
                    {
                        if (!FileUtils.CopyFileQuietly(origin_wim, wim_target))
                        {
                            LogWrapper.Logger.Error("Copy winre.wim file failed.");
                            return false;
                        }
                    }
                }

                string sdiName = @"boot.sdi";
                string sdi_origin = Path.Combine(imagesDrivePath, "sources", sdiName);
                string sdi_target = Path.Combine(_partitions.csWinrePartition, winrePartarget, sdiName);
                // This uses the same attribute handling as winre.wim, but the copy result is
                // ignored here, so Build continues whether or not boot.sdi was copied.
                if (File.Exists(sdi_target))
                {
                    FileAttributes attr = File.GetAttributes(sdi_target);
                    FileInfo fileInfo = new FileInfo(sdi_target);
                    fileInfo.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System
                        | FileAttributes.ReadOnly | FileAttributes.NotContentIndexed);
                    LogWrapper.Logger.Info("Set boot.sdi file atttributes:" + sdi_target + " -h -s - r -i");
                    FileUtils.CopyFileQuietly(sdi_origin, sdi_target);
                    File.SetAttributes(sdi_target, attr);
                    LogWrapper.Logger.Info("Set boot.sdi file atttributes:" + sdi_target);
                }
                else
                {
                    FileUtils.CopyFileQuietly(sdi_origin, sdi_target);
                }

                string winreTempPath = null;
                string mountPath = null;
                if (!_isRedirectionUtilExcluded)
                {
                    string rootPath = _partitions.csOsPartition;
                    // Drops the first three characters, the length of a root like C:\, so the rest
                    // of the data folder path is placed under the OS partition instead.
                    string winrePath = MainOSContents.ExcaliburDataFolder.Substring(3);
                    string tool = @"osri";

                    DateTime currentTime = DateTime.Now;
                    // The work folder is named osri plus a yyyyMMddhhmmss stamp. It holds both the
                    // mount point (winre) and the extracted package (winre_util).
                    mountPath = Path.Combine(rootPath, winrePath, tool + currentTime.ToString("yyyyMMddhhmmss"));
                    string winreMountPath = Path.Combine(mountPath, "winre");
                    if (!FileUtils.CreateDirQuietly(winreMountPath, true))
                    {
                        LogWrapper.Logger.Error("Failed to create winre mount folder.");
                        return false;
                    }
                    //呼叫dism对象
                    DismUtils dismUtils = DismUtils.Instance;

                    // From here on, every failure unmounts with false before deleting the work
                    // folder, while the success path unmounts with true. The image is always
                    // unmounted before the folder holding the mount point is removed.
                    if (!dismUtils.MountImage(wim_target, winreMountPath))
                    {
                        FileUtils.DeleteDirQuietly(mountPath, true);
                        return false;
                    }

                    winreTempPath = Path.Combine(mountPath, "winre_util");
                    if (!FileUtils.CreateDirQuietly(winreTempPath, false))
                    {
                        LogWrapper.Logger.Error("Failed to create folder for winre util.");
                        dismUtils.UnmountImage(winreMountPath, false);
                        FileUtils.DeleteDirQuietly(mountPath, true);
                        return false;
                    }
                    ZipCompress zip = new ZipCompress();
                    // The package is extracted into winre_util and its whole tree is copied onto
                    // the image root, so the zip's folder layout maps directly onto paths inside
                    // winre.wim.
                    zip.ExtractZipFile(winreUtilPack, winreTempPath, true);
                    if (!FileUtils.CopyDirectory(winreTempPath, winreMountPath))
                    {
                        LogWrapper.Logger.Error("Failed to copy winre stuffs.");
                        dismUtils.UnmountImage(winreMountPath, false);
                        FileUtils.DeleteDirQuietly(mountPath, true);
                        return false;
                    }

                    // After a successful unmount the work folder is kept, because bootmenu.xml is
                    // read from winre_util below. It is deleted only after /setbootshelllink runs.
                    if (!dismUtils.UnmountImage(winreMountPath, true))
                    {
                        FileUtils.DeleteDirQuietly(mountPath, true);
                        return false;
                    }
                    LogWrapper.Logger.Info($"[WinRE_Builder]: WinRE redirection utility has been added into Win RE image file mount point '{winreMountPath}'.");
                }
                else
                {
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility is excluded and not added into WinRE image file.");
                }               
                // The BCD store is read from the ESP partition's EFI\Microsoft\Boot folder; a
                // failed lookup is logged but does not stop the build.
                string WinRE_Osguid = GetDefaultOSLoaderID(Path.Combine(_partitions.csEspPartition, @"EFI\Microsoft\Boot\BCD"));
                if (!string.IsNullOrWhiteSpace(WinRE_Osguid))
                {
                    LogWrapper.Logger.Info("Succeed in finding the osguid by WMI BCD: " + WinRE_Osguid);
                }
                else
                {
                    LogWrapper.Logger.Error("Fail to find the osguid by WMI BCD");
                }
                // reagentc.exe is run from the target OS, not the running system. A
                // single-argument Path.Combine returns its input unchanged, so csOsPartition must
                // end with a separator, as a root like D:\ does.
                string targetFile = Path.Combine(_partitions.csOsPartition + @"Windows\System32\reagentc.exe");
                // /setreimage points the target OS's Windows folder at recovery\WindowsRE on the
                // WinRE partition, where winre.wim and boot.sdi were placed. The exit codes of all
                // three reagentc calls are ignored.
                string param = "/setreimage /path " + Path.Combine(_partitions.csWinrePartition, @"recovery\WindowsRE") + " " +
                    "/target " + Path.Combine(_partitions.csOsPartition, "Windows");
                ProcessHelper.LaunchApp(targetFile, param, 0, null, ".", ProcessWindowStyle.Hidden);// donot care return
                //mkdir for recovery
                string bootMenuPath = Path.Combine(_partitions.csOsPartition, @"Recovery\OEM");
                string BootMenuFullPath = Path.Combine(_partitions.csOsPartition, @"Recovery\OEM\bootmenu.xml");
                // A failure to create Recovery\OEM is only logged; the later bootmenu.xml copy
                // then fails and is logged too.
                if (!Directory.Exists(bootMenuPath))
                {
                    LogWrapper.Logger.Info("The Recovery\\OEM folder does not exist, so we create it!");
                    if (!FileUtils.CreateDirQuietly(Path.Combine(_partitions.csOsPartition, bootMenuPath), false))
                    {
                        LogWrapper.Logger.Error("Fail to Create the Recovery\\OEM folder");
                    }
                }

                // bootmenu.xml from the package is copied only when the utility was injected and
                // the target has none, so an existing file is kept.
                if (!_isRedirectionUtilExcluded && !File.Exists(BootMenuFullPath))
                {
                    LogWrapper.Logger.Info("There's no bootmenu.xml in the target folder, we need to copy to create it");  
                    LogWrapper.Logger.Debug("winreUtilPath is set to " + winreTempPath);
                    LogWrapper.Logger.Debug("BootMenuFullPath is set to " + BootMenuFullPath);
                    if (!FileUtils.CopyFileQuietly(Path.Combine(winreTempPath, @"bootmenu\bootmenu.xml"), BootMenuFullPath))
                    {
                        LogWrapper.Logger.Error("Fail to Create the Recovery\\OEM folder");
                    }
                }
                if (!_isRedirectionUtilExcluded)
                {
                    // /setbootshelllink reads the package's own bootmenu.xml from the work folder,
                    // which is why the folder is deleted only after this call.
                    param = "/setbootshelllink /configfile " + Path.Combine(winreTempPath, @"bootmenu\bootmenu.xml") + " " +
                    "/target " + Path.Combine(_partitions.csOsPartition, "Windows");
                    ProcessHelper.LaunchApp(targetFile, param, 0, null, ".", ProcessWindowStyle.Hidden);// donot care return

                    FileUtils.DeleteDirQuietly(mountPath, true);
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry has been added into WinRE Reset and Restore page in the boot menu.");
                }
                else
                {
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry is not added to WinRE Reset and Restore page in the boot menu.");
                }
                // /enable runs in both branches and last, with the GUID from the BCD lookup, which
                // may be empty.
                param = "/enable /osguid " + WinRE_Osguid;
                ProcessHelper.LaunchApp(targetFile, param, 0, null, ".", ProcessWindowStyle.Hidden);// donot care return
            }
            catch (Exception e)
            {
                // Any exception ends the build with false, logged at Info level. No unmount or
                // folder cleanup is done here, so a mounted image or work folder stays as it was.
                LogWrapper.Logger.Info("Build winre exception: " + e);
                return false;
            }

            LogWrapper.Logger.Info("[WinRE_Builder]: Build end.");
            return true;
        }

        /// <summary>
        /// Shrink WinRE partition from OS partition
        /// </summary>
        /// <returns>the WinRE partition letter if succeeded or an empty string if failed.</returns>
        public string ShrinkOSPartitionForRE(int? targetDiskNumber)
        {
            LogWrapper.Logger.Info("[WinRE_Builder]: Start try to shrink WinRE partition from OS partition.");
            string winrePartition = string.Empty;

            // A null or negative disk number, or an unset OS partition, returns an empty string
            // before any disk access.
            if (!targetDiskNumber.HasValue
                || targetDiskNumber.Value < 0
                || string.IsNullOrEmpty(_partitions.csOsPartition))
            {
                LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as no target disk selected or no os partition found.");
                return winrePartition;
            }

            try
            {
                // A reported size of 0 is treated as an unreadable disk size.
                ulong disksize = DiskUtils.GetDiskTotalSizeInBytes((uint)targetDiskNumber.Value);
                if (disksize < 1)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot get target disk size.");
                    return winrePartition;
                }

                long winrePartitionSize = 0;
                // 137438953472 is 128 * ONE_GB, matching the 128GB in the log. Disks larger than
                // that get a fixed 990 MB partition whatever the size of winre.wim.
                if (disksize > 137438953472)
                {
                    winrePartitionSize = 990 * SizeValueConst.ONE_MB;
                    LogWrapper.Logger.Info(
                        $"[WinRE_Builder]: The target disk size is {disksize} which is larger than 128GB, WINRE partition size would be fixed to 990MB.");
                }
                else
                {
                    LogWrapper.Logger.Info(
                        $"[WinRE_Builder]: The target disk size is {disksize} which is less than 128GB, WINRE partition size will be calculated base on the winre.wim file size.");

                    string wimName = @"winre.wim";
                    string originWim = Path.Combine(_partitions.csOsPartition, @"Windows\System32\Recovery", wimName);
                    if (!File.Exists(originWim))
                    {
                        LogWrapper.Logger.Error($"[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the file {originWim} is not existed.");
                        return winrePartition;
                    }

                    FileInfo wimFileInfo = new FileInfo(originWim);
                    LogWrapper.Logger.Info($"[WinRE_Builder]: Get the winre.wim file size is {wimFileInfo.Length}.");
                    long winreFileSize = 0;
                    // Rounds the wim size down to whole megabytes. For example, 473,000,000 bytes
                    // becomes 451 MB, which is 472,907,776 bytes.
                    if (wimFileInfo.Length % SizeValueConst.ONE_MB == 0)
                    {
                        winreFileSize = wimFileInfo.Length;
                    }
                    else
                    {
                        winreFileSize = wimFileInfo.Length / SizeValueConst.ONE_MB * SizeValueConst.ONE_MB;
                    }

                    // A rounded size of 1 MB or less aborts the method, so a wim under 2 MB cannot
                    // produce a partition size.
                    if (winreFileSize > SizeValueConst.ONE_MB)
                    {
                        LogWrapper.Logger.Info($"[WinRE_Builder]: Fix the winre.wim file size to {winreFileSize} for partition shrink size alignment.");
                    }
                    else
                    {
                        LogWrapper.Logger.Error(
                            $"[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the winre file fix size {winreFileSize} is less than 1MB.");
                        return winrePartition;
                    }

                    // The tier is chosen from the unrounded length, with 500 MB and 1000 MB both
                    // in the middle tier. Tracing the example above, 473,000,000 bytes is under
                    // 524,288,000, giving 451 MB + 100 MB = 551 MB, or 577,765,376 bytes.
                    if (wimFileInfo.Length < 500 * SizeValueConst.ONE_MB) //Not bigger than 500MB
                    {
                        winrePartitionSize = winreFileSize + 100 * SizeValueConst.ONE_MB;
                    }
                    else if (wimFileInfo.Length >= 500 * SizeValueConst.ONE_MB
                       && wimFileInfo.Length <= 1000 * SizeValueConst.ONE_MB)// bigger than 500MB adn not bigger than 1000MB
                    {
                        winrePartitionSize = winreFileSize + 370 * SizeValueConst.ONE_MB;
                    }
                    else //bigger than 1000MB
                    {
                        winrePartitionSize = winreFileSize + 1050 * SizeValueConst.ONE_MB;
                    }
                    LogWrapper.Logger.Info($"[WinRE_Builder]: winre partition size should be {winrePartitionSize}.");
                }


                // This check comes before any disk change and covers both sizing branches.
                if (winrePartitionSize < 1)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot make sure winretools partition size.");
                    return winrePartition;
                }

                // The OS partition is found under the key "OS" in the disk's partition collection.
                // Its index is shrunk by exactly the size that CreateRecoveryPartition then
                // requests.
                OSRIPartitionCollection osriPartitionCollection = new OSRIPartitionCollection((uint)targetDiskNumber.Value);
                if (!osriPartitionCollection.ContainsPartition("OS"))
                {
                    LogWrapper.Logger.Error($"[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find the os parition on disk {targetDiskNumber.Value}.");
                    return winrePartition;
                }
                if (!PartitionUtils.ShrinkPartition(
                        targetDiskNumber.Value,
                        osriPartitionCollection["OS"].PartitionIndex,
                        (ulong)winrePartitionSize))
                {
                    LogWrapper.Logger.Error($"[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot shrink the size {winrePartitionSize} for winretools.");
                    return winrePartition;
                }

                Partition winreDiskPartition = PartitionUtils.CreateRecoveryPartition(
                    (uint)targetDiskNumber.Value,
                    (ulong)winrePartitionSize,
                    true);
                if (null == winreDiskPartition)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot create winretools partition.");
                    return winrePartition;
                }

                // The partition is formatted NTFS with the label WINRETOOLS before a drive letter
                // is assigned.
                winreDiskPartition.Format(FileSystem.NTFS, "WINRETOOLS");
                // When no letter is free, the partition stays created and formatted, but the
                // method returns empty and csWinrePartition keeps its old value, so Build would
                // not use the new partition.
                string driveLetter = PartitionUtils.GetNextAvailableDriveLetter();
                if (!string.IsNullOrEmpty(driveLetter))
                {
                    winreDiskPartition.AssignLetter(driveLetter);
                    // The letter is stored as a root such as E:\, which is the form Build combines
                    // with recovery\windowsre.
                    _partitions.csWinrePartition = driveLetter + @":\";
                    winrePartition = _partitions.csWinrePartition;
                }
                else
                {
                    LogWrapper.Logger.Warn("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find a free letter for the new created partition.");
                }
            }
            catch (Exception e)
            {
                // An exception is logged and the method still returns winrePartition, which is
                // empty unless the failure came after the letter was assigned.
                LogWrapper.Logger.Error($"[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() with exception {e}.");
            }

            LogWrapper.Logger.Info("[WinRE_Builder]: Shrink WinRE partition from OS partition end.");
            return winrePartition;
        }
    }
}
