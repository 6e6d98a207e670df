/*
 * Restores a Windows image onto the local disk and makes it bootable, in three variants: from a
 * USB stick (CloudOSRI), from a download-place partition (CloudOSRIForBiosConnect), and from a
 * local image partition after clearing or reformatting the OS volume (LocalCloudOSRI). A caller
 * takes the shared Instance and calls PreCloudOSRI to store the progress callback and mark the
 * object ready. It may then set the image path, culture and product key before running one restore
 * method, and each restore refuses to start if PreCloudOSRI has not run. Every variant follows the
 * same spine: look up partitions, apply the WIM with ApplyOSImage, inject drivers, apply a product
 * key, write BCD and an SOS boot entry, set audit mode, build a WinRE tools partition and switch
 * the firmware to UEFI. All steps share the m_par parameter block, so earlier steps fill in
 * partition and drive paths that later steps read back. Progress from partitioning, DISM and WIM
 * callbacks all flows into the single m_callback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Linq;
using System.Net;
using System.Text;
using TorritixExcaliburShareWinRE;
using static TorritixExcaliburShare.MainOSContents;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Wim;
using Microsoft.Dism;
using utilities;
using SOSCore;
using System.Management;
using Microsoft.WMI.Storage;


namespace OSRIUtils
{
    /// <summary>
    /// A wrapper class for OSRI operations
    /// </summary>
    public class CloudOSRIWrapper
    {
        /// <summary>
        /// Set only by PreCloudOSRI. While it is false, the three restore entry points fail at once
        /// and set PreImageRestoreFailed.
        /// </summary>
        private bool m_isReady = false;
        /// <summary>
        /// Parameter block shared by every step. The restore methods write partition and drive
        /// paths into it, and later steps such as GetOSImage, ApplyOSImage, WinreBuilder and the
        /// copy helpers read them back, so the order in which fields are filled matters.
        /// </summary>
        private CloudOSRIPar m_par;
        /// <summary>
        /// Culture such as en-US, set by SetSystemCultureName. When it is empty, ApplyOSImage skips
        /// SetSetupUI; it is also passed to AuditUtils.SetupAuditMode.
        /// </summary>
        private string m_sysCultureName = string.Empty;

        /// <summary>
        /// One file name is used for the source under SystemImageSourceDirectory and for the copies
        /// written under the ProgramData OSRI and POSTOSRI folders.
        /// </summary>
        private const string SYSTEM_IMAGE_FILE_NAME = "system_image.png";
        /// <summary>
        /// Relative folder names ending in a backslash. They are combined both under the
        /// ProgramData base path and under a source drive.
        /// </summary>
        private const string OSRI_PATH = "OSRI\\";
        private const string POST_OSRI_PATH = "POSTOSRI\\";

        /// <summary>
        /// Volume label passed to FormatVolume when LocalCloudOSRI reformats the OS volume.
        /// </summary>
        private const string LABEL_OS = "OS";

        private const string LABEL_WRE = "WINRETOOLS";
        private const string FS_NTFS = "NTFS";
        /// <summary>
        /// Backing field for Instance. It is volatile so the unlocked null check in the getter sees
        /// a fully published object.
        /// </summary>
        private static volatile CloudOSRIWrapper instance;
        private static object syncObj = new object();

        /// <summary>
        /// msgTag names the current phase, for example ApplyImage, InjectDrivers, CreateLocalSOS or
        /// FormatDisk, and value is that phase's progress, which starts again for each phase.
        /// </summary>
        public delegate void ProgressWithDescriptionCallback(CloudOSRIMsgTag msgTag, int value);

        /// <summary>
        /// Each public entry point that takes a callback overwrites this field. The
        /// null-conditional invokes mean progress is simply dropped when no callback was supplied.
        /// </summary>
        private ProgressWithDescriptionCallback m_callback = null;

        /// <summary>
        /// Read by LocalCloudOSRI. True deletes the main OS partition's contents by script while
        /// keeping Do_Not_Delete; false reformats the OS volume instead.
        /// </summary>
        public volatile bool IsInplaceBackup;

        /// <summary>
        /// Holds Base64 of UTF-8 key text. PreCloudOSRI clears it, so it must be set after that
        /// call if the key is to be applied.
        /// </summary>
        private string m_productKeyBase64;

        /// <summary>
        /// Setup Image path from backup history data
        /// </summary>
        /// <param name="imageInfo"></param>
        public void SetOSImagePath(Tuple<string, int> imageInfo)
        {
            // A null tuple leaves the image settings as they are. Item1 is the WIM path and Item2
            // the image index. PreCloudOSRI resets the index to 1, so call this after PreCloudOSRI
            // for the index to take effect. If the file no longer exists when CloudOSRI or
            // LocalCloudOSRI runs, they search for an image instead.
            if (imageInfo != null)
            {
                m_par.csImageFile = imageInfo.Item1;
                m_par.csImageIndex = imageInfo.Item2;
            }
        }

        /// <summary>
        /// The value is stored, not applied here, so it must be set before a restore runs to affect
        /// ApplyOSImage and audit-mode setup.
        /// </summary>
        public void SetSystemCultureName(string name)
        {
            LogWrapper.Logger.Debug("SetSystemCultureName: " + name);
            m_sysCultureName = name;
        }

        public string ProductKeyBase64
        {
            get
            {
                return this.m_productKeyBase64;
            }
            set
            {
                this.m_productKeyBase64 = value;
            }
        }

        /// <summary>
        /// Lazily created single instance using double-checked locking. The outer check avoids
        /// taking syncObj once the object exists; the inner check stops two threads that both saw
        /// null from creating two objects.
        /// </summary>
        public static CloudOSRIWrapper Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new CloudOSRIWrapper();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Must run before any restore method. It stores the callback, clears any product key and
        /// resets the image index to 1, then marks the object ready. It always returns true and
        /// leaves errMsgTag unchanged.
        /// </summary>
        public bool PreCloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_isReady = false;
            m_callback = callback;
            m_productKeyBase64 = string.Empty;
            
            // Defaults to the first image in the WIM; SetOSImagePath can override this afterwards.
            m_par.csImageIndex = 1;
            m_isReady = true;
            return true;
        }

        /// <summary>
        /// Returns the decoded key, or an empty string when none is stored. Invalid Base64 throws
        /// FormatException, which is logged and turned into an empty result, so the restore just
        /// logs that no key is available and skips activation.
        /// </summary>
        private string ExtractProductKeyFromBase64()
        {
            string pk = string.Empty;
            if (!(string.IsNullOrEmpty(m_productKeyBase64)))
            {
                try
                {
                    byte[] b = Convert.FromBase64String(m_productKeyBase64);
                    pk = Encoding.UTF8.GetString(b);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Error("Fail to Extract Product Key from Base64 Encode");
                }
            }
            return pk;
        }

        /// <summary>
        /// Makes sure the boot USB stick carries an NTFS volume and creates one when none is found.
        /// Progress is reported as 20 after the lookup, 50 before partitioning and 100 at the end.
        /// It returns false when a partition helper returns non-zero or any exception is thrown.
        /// </summary>
        public bool CheckUSBStick(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;

            try
            {
                // step1. Is the USB stick partition ok?

                int diskNumber = -1;
                OSRIPartitionWrapper objPartWrapper = new OSRIPartitionWrapper();
                string strUsbDriveLetter = PartitionInfoMng.GetSourceDrive();
                LogWrapper.Logger.Info("strUsbDriveLetter:" + strUsbDriveLetter);
                // diskNumber stays -1 unless the lookup reports the stick's disk. An empty letter
                // with a known disk is treated as "no NTFS volume" and leads to partition creation
                // below; -1 skips it.
                m_par.csUSBDrive = objPartWrapper.GetNTFSVolumeLetterInUSB(strUsbDriveLetter, out diskNumber);

                m_callback?.Invoke(CloudOSRIMsgTag.CheckUSBStick, 20);

                // step2. Create a partition and make it as NTFS type. 
                if (string.IsNullOrEmpty(m_par.csUSBDrive) && diskNumber >= 0)
                {
                    LogWrapper.Logger.Info("No NTFS partition, try to create a NTFS partition");

                    // If the disk has unallocated space, a partition is created in it directly. If
                    // it has none, an existing volume is shrunk first to make room. Both helpers
                    // signal failure with a non-zero return.
                    ulong unAllocatedSize = 0;
                    MSFT_DISK usbDev = objPartWrapper.getUnallocatedSize(diskNumber, out unAllocatedSize);
                    if (unAllocatedSize > 0)
                    {
                        // create partition directly
                        m_callback?.Invoke(CloudOSRIMsgTag.CheckUSBStick, 50);

                        if (objPartWrapper.CreateNTFSPartiton(usbDev) != 0)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // shrink first then create partition
                        m_callback?.Invoke(CloudOSRIMsgTag.CheckUSBStick, 50);

                        if (objPartWrapper.ShrinkAndCreatePartition(strUsbDriveLetter, usbDev) != 0)
                        {
                            return false;
                        }
                    }
                }

                // Also reached when an NTFS volume already existed or the disk number stayed -1;
                // in those cases nothing was created.
                m_callback?.Invoke(CloudOSRIMsgTag.CheckUSBStick, 100);

                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("CheckUSBStick error: " + e.Message + "\r\n" + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// USB-sourced restore. Partitions are resolved first, and the USB NTFS volume is then
        /// stored in m_par.csUSBDrive, because GetOSImage reads it when choosing an image in USB
        /// boot mode. A failed apply sets ApplyImage and a partition exception sets
        /// PartitionRecreatingError. Failures after the image is applied return false and leave
        /// errMsgTag as passed in.
        /// </summary>
        public bool CloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;
            LogWrapper.Logger.Info("CloudOSRI function Start.");
            if (!m_isReady)
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            // Runs before any partition is looked up. It is paired with Utils.RecoveryEspBios
            // later in this method, which receives the new ESP path.
            Utils.BackupEspBios();

            string osPar = string.Empty;
            string espPar = string.Empty;
            string dspPar = string.Empty;
            bool hasTorritixSupportPartition = false;
            bool hasWinReOldPartition = false;
            try
            {
                OSRIPartitionWrapper objOSRIPartitionWrapper = new OSRIPartitionWrapper();
                // Reading the indexer can recreate partitions. The handler forwards that progress
                // under FormatDisk, so it is attached before the first lookup.
                objOSRIPartitionWrapper.OnRecreating += new OSRIPartitioningEventHandler(this.ObjOSRIPartitionWrapper_OnRecreating);
                osPar = objOSRIPartitionWrapper[PartitionType.OS];
                espPar = objOSRIPartitionWrapper[PartitionType.ESP];
                // The support and download-place partitions are optional here. Their presence is
                // only recorded, and it gates the extra copy steps near the end.
                hasTorritixSupportPartition = OSRIPartitionWrapper.HasPartition(PartitionType.TORRITIX_SUPPORT);
                hasWinReOldPartition = OSRIPartitionWrapper.HasPartition(PartitionType.DONWLOAD_PLACE);
                if (hasTorritixSupportPartition)
                {
                    dspPar = objOSRIPartitionWrapper[PartitionType.TORRITIX_SUPPORT];
                }
            }
            catch (Exception e)
            {
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + e.Message);
                return false;
            }

            // Without an OS partition there is nothing to apply to; errMsgTag keeps its incoming
            // value.
            if (string.IsNullOrWhiteSpace(osPar))
                return false;

            int diskNumber = -1;
            OSRIPartitionWrapper objPartWrapper = new OSRIPartitionWrapper();
            string strUsbDriveLetter = PartitionInfoMng.GetSourceDrive();
            // Looked up here because CheckUSBStick may have created the NTFS volume in an earlier
            // call. The boot drive letter is kept separately as csUSBBootDrive and used for boot
            // files, fonts and the manifest.
            m_par.csUSBDrive = objPartWrapper.GetNTFSVolumeLetterInUSB(strUsbDriveLetter, out diskNumber);

            m_par.csUSBBootDrive = strUsbDriveLetter;

            // A stored image path is reused only if the file still exists. Otherwise GetOSImage
            // searches the osri\os folder of the source chosen by boot mode, and it may return an
            // empty string.
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else if(!File.Exists(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }

            m_par.csOsPartition = osPar;
            m_par.csEspPartition = espPar;
            m_par.csDsPartition = dspPar;

            if (ApplyOSImage())
            {
                // Drivers come from osri\drivers on the USB NTFS volume and are injected offline
                // into the OS just applied.
                InjetDrivers(m_par.csOsPartition, m_par.csUSBDrive);

                // A missing key is logged as informational, and a failed ApplyProductKey is logged
                // as an error; neither stops the restore.
                string pk = ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(pk))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else
                {
                    if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, pk))
                    {
                        LogWrapper.Logger.Info("Apply Product Key successfully!");
                    }
                    else
                    {
                        LogWrapper.Logger.Error("Apply Product Key failed!");
                    }
                }

                // Writes BCD for the applied OS onto the ESP. A failure aborts the restore.
                bool ret = Singleton<BCDGenerator>.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}",m_par.csOsPartition,m_par.csEspPartition,ret));
                if (!ret)
                {
                    LogWrapper.Logger.Error("Generate BCD failed!");
                    return false;
                }

                // Copies EFI files from the USB boot drive onto the ESP, including the SOS loader
                // folder that the entry created below points at. A false return aborts.
                ret = SetupSOSBCD(m_par.csEspPartition,m_par.csUSBBootDrive);
                if(!ret)
                {
                    LogWrapper.Logger.Error("Copy SOS bootLoader failed!");
                    return false;
                }

                string outID = string.Empty;
                // The SOS entry uses a fixed GUID literal and the en-US locale. Its result is only
                // logged, so the restore continues if it fails.
                string sosBootEntryFolder = Path.Combine(m_par.csEspPartition, "EFI\\Torritix\\SOS\\BCD");
                ret = Singleton<BCDGenerator>.Instance.CreateSOSEntry("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, m_par.csEspPartition, out outID,"en-US");
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}", "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, ret));

                Utils.RecoveryEspBios(m_par.csEspPartition);
                // Audit-mode setup receives the USB NTFS volume as its source drive and the stored
                // culture. Its return value is not checked in this variant.
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csUSBDrive, m_sysCultureName);
                WinreBuilder objWinreBuilder = new WinreBuilder(m_par);
                // ShrinkOSPartitionForRE returns the new tools partition path, or an empty string.
                // An empty path and a failed Build both abort the restore.
                string winrePartition = objWinreBuilder.ShrinkOSPartitionForRE(OSRIDiskDetector.CurrentDiskNumber());
                if (!string.IsNullOrEmpty(winrePartition))
                {
                    m_par.csWinrePartition = winrePartition;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                        return false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                    return false;
                }

                if (hasTorritixSupportPartition)
                {
                    CopyFileFromDownloadPlaceToLocal();

                    // Runs only when a support partition exists. The system image copy is
                    // attempted first and never fails the restore; only the SOS content step can
                    // return false.
                    if (!CreateLocalTorritixSupportContent())
                    {
                        LogWrapper.Logger.Error("Create local Torritix Support Partition failed!");
                        return false;
                    }
                }

                // [Defect 400097] Surface Download shows some characters are garbled
                // Copied and reversed the code from partner BMR to fix this issue
                // replace boot wgl4_boot.ttf font from USB storage to boot partition
                string targetFontOSConvert = Path.Combine(m_par.csEspPartition, "EFI\\Microsoft\\Boot\\Fonts\\wgl4_boot.ttf");
                string targetFontUSB = Path.Combine(m_par.csUSBBootDrive, "EFI\\Microsoft\\Boot\\Fonts\\wgl4_boot.ttf");
                // When the USB drive has no wgl4_boot.ttf, nothing happens. Otherwise any ESP copy
                // is deleted first, then the file is copied over with overwrite; the results of
                // both steps are only logged.
                if (File.Exists(targetFontUSB))
                {
                    if (File.Exists(targetFontOSConvert))
                    {
                        ret = FileUtils.DeleteFileQuietly(targetFontOSConvert);
                        LogWrapper.Logger.Info(string.Format("delete wgl4_boot font from {0}, result={1}", targetFontOSConvert, ret));
                    }

                    ret = FileUtils.CopyFile(targetFontUSB,targetFontOSConvert, true, true);
                    LogWrapper.Logger.Info(string.Format("copy wgl4_boot font from {0} to {1}", targetFontUSB,targetFontOSConvert));
                }

                // A non-zero code from SetUEFIBootMode is only logged, and the method still
                // reports success.
                if (SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }

            // The USB NTFS volume is resolved once more, as the source root for the downloaded
            // osri folder.
            string strUsbDriveLetter2 = PartitionInfoMng.GetSourceDrive();
            int diskNumber2 = 0;
            string sofDownloadRoot = objPartWrapper.GetNTFSVolumeLetterInUSB(strUsbDriveLetter2, out diskNumber2);

            // copy downloaded content
            if (hasWinReOldPartition)
            {
                // Mirrors <usb NTFS volume>\osri into the osri folder of the download-place
                // partition.
                string strDestPath = objPartWrapper[PartitionType.DONWLOAD_PLACE];
                CopyDownloadContents(sofDownloadRoot, strDestPath);
            }

            // copy local manifest contents
            if (hasTorritixSupportPartition)
            {
                // OSRILocalManifestHelper derives the manifest file path for both the boot drive
                // and the support partition, so source and target share one naming rule.
                string strDestPath = objPartWrapper[PartitionType.TORRITIX_SUPPORT];
                // copy local manifest contents
                CopyLocalManifestContents(m_par.csUSBBootDrive, strDestPath);
            }
            
            LogWrapper.Logger.Info("CloudOSRI function end and return true for result.");
            return true;
        }

        /// <summary>
        /// Restore whose source is the download-place partition rather than USB. Unlike CloudOSRI,
        /// it restarts partition recreation and reads all four partitions through the indexer,
        /// where any exception aborts with PartitionRecreatingError. It never calls GetOSImage, so
        /// csImageFile must already be set, for example by SetOSImagePath, and it always builds
        /// local support content.
        /// </summary>
        public bool CloudOSRIForBiosConnect(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;
            LogWrapper.Logger.Info("CloudOSRIForBiosConnect Start.");
            if (!m_isReady)
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            // Runs before any partition lookup; LocalCloudOSRI makes the same call at the same
            // point.
            OSRIPartitionWrapper.RestartPartitionRecreatingProcess();                        

            string osPar = string.Empty;
            string espPar = string.Empty;
            string dspPar = string.Empty;
            string imgPar = string.Empty;
            try
            {
                OSRIPartitionWrapper objOSRIPartitionWrapper = new OSRIPartitionWrapper();
                objOSRIPartitionWrapper.OnRecreating += new OSRIPartitioningEventHandler(this.ObjOSRIPartitionWrapper_OnRecreating);
                osPar = objOSRIPartitionWrapper[PartitionType.OS];
                espPar = objOSRIPartitionWrapper[PartitionType.ESP];
                dspPar = objOSRIPartitionWrapper[PartitionType.TORRITIX_SUPPORT];
                imgPar = objOSRIPartitionWrapper[PartitionType.DONWLOAD_PLACE];
            }
            catch (Exception e)
            {
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + e.Message);
                return false;
            }

            if (string.IsNullOrEmpty(osPar))
                return false;

            //disk detect related tasks
            m_par.csOsPartition = osPar;
            m_par.csEspPartition = espPar;
            m_par.csDsPartition = dspPar;
            // csImageDrive is read by SystemImageSourceDirectory and the local support content
            // step in download and RAM-disk boot modes, so it is set before those run.
            m_par.csImageDrive = imgPar;

            if (ApplyOSImage())
            {                
                // Unlike CloudOSRI, drivers and the SOS loader files come from the download-place
                // partition.
                InjetDrivers(m_par.csOsPartition, imgPar);

                string pk = ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(pk))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else
                {
                    if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, pk))
                    {
                        LogWrapper.Logger.Info("Apply Product Key successfully!");
                    }
                    else
                    {
                        LogWrapper.Logger.Error("Apply Product Key failed!");
                    }
                }

                bool ret = Singleton<BCDGenerator>.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}", m_par.csOsPartition, m_par.csEspPartition, ret));
                if (!ret)
                {
                    LogWrapper.Logger.Error("Generate BCD failed!");
                    return false;
                }

                ret = SetupSOSBCD(m_par.csEspPartition,imgPar);
                if (!ret)
                {
                    LogWrapper.Logger.Error("Copy SOS bootLoader failed!");
                    return false;
                }

                string outID = string.Empty;
                string sosBootEntryFolder = Path.Combine(m_par.csEspPartition, "EFI\\Torritix\\SOS\\BCD");
                ret = Singleton<BCDGenerator>.Instance.CreateSOSEntry("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, m_par.csEspPartition, out outID, "en-US");
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}", "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, ret));

                // In this variant, an audit-mode failure is logged but does not abort.
                if (!AuditUtils.SetupAuditMode(m_par.csOsPartition, imgPar, m_sysCultureName))
                {
                    LogWrapper.Logger.Error("Setup audit mode failed!");
                }

                WinreBuilder objWinreBuilder = new WinreBuilder(m_par);
                string winrePartition = objWinreBuilder.ShrinkOSPartitionForRE(OSRIDiskDetector.CurrentDiskNumber());
                if (!string.IsNullOrEmpty(winrePartition))
                {
                    m_par.csWinrePartition = winrePartition;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                        return false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                    return false;
                }

                // add copy the system info and other database on the USB key to the local win re partition.
                CopyFileFromDownloadPlaceToLocal();
                // Runs without checking for a support partition. When csDsPartition is empty, the
                // content step logs an error and still returns true.
                if (!CreateLocalTorritixSupportContent())
                {
                    LogWrapper.Logger.Error("Create local Torritix Support Partition failed!");
                    return false;
                }

                if (SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }

            LogWrapper.Logger.Info("CloudOSRIForBiosConnect end and return true for result.");
            return true;
        }

        /// <summary>
        /// Mirrors &lt;argUSBPath&gt;\osri into &lt;argImagePath&gt;\osri. The CopyDirectory result
        /// is not examined.
        /// </summary>
        private void CopyDownloadContents(string argUSBPath, string argImagePath)
        {
            // srouce path
            string sourcePath = Path.Combine(argUSBPath, "osri");

            // destination path
            string targetPath = Path.Combine(argImagePath, "osri");

            FileUtils.CopyDirectory(sourcePath, targetPath);
        }

        /// <summary>
        /// Copies the current work manifest from the USB boot drive to the support partition.
        /// Exceptions are logged and swallowed, so a manifest problem does not change the restore's
        /// result.
        /// </summary>
        private void CopyLocalManifestContents(string argUSBPath, string argDspPath)
        {
            try
            {
                string sourcePath = Singleton<OSRILocalManifestHelper>.Instance.GetCurrentWorkManifestFile(argUSBPath);
                string targetPath = Singleton<OSRILocalManifestHelper>.Instance.GetCurrentWorkManifestFile(argDspPath);
                bool result = FileUtils.CopyFileQuietly(sourcePath, targetPath);

                LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.CopyLocalManifestContents():sourcePath={0}, targetPath={1}, CopyResult={2}",sourcePath, targetPath, result));
            }
            catch(Exception e)
            {
                LogWrapper.Logger.Error("CopyLocalManifestContents Failed: " + e.Message);
            }
        }

       
        /// <summary>
        /// Restore from an image already on the local disk. It requires OS, image and ESP
        /// partitions, copies the osri binaries from the support partition to the system drive,
        /// then clears or reformats the OS volume before applying. Compared with CloudOSRI, it
        /// skips SetupSOSBCD, the ESP BIOS backup pair and the SOS content step, but it still
        /// copies the system image.
        /// </summary>
        public bool LocalCloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            LogWrapper.Logger.Info("Start to Local CloudOSRI");
            m_callback = callback;
            if (!m_isReady)
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            OSRIPartitionWrapper.RestartPartitionRecreatingProcess();

            string osPar = string.Empty;
            string imagePar = string.Empty;
            string espPar = string.Empty;
            string dspPar = string.Empty;

            try
            {
                OSRIPartitionWrapper objOSRIPartitionWrapper = new OSRIPartitionWrapper();
                osPar = objOSRIPartitionWrapper[PartitionType.OS];
                // Any exception from the indexer, including one raised during partition
                // recreation, aborts with PartitionRecreatingError.
                imagePar = objOSRIPartitionWrapper[PartitionType.DONWLOAD_PLACE];
                espPar = objOSRIPartitionWrapper[PartitionType.ESP];
                dspPar = objOSRIPartitionWrapper[PartitionType.TORRITIX_SUPPORT];
            }
            catch (Exception e)
            {
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + e.Message);
                return false;
            }

            if (string.IsNullOrEmpty(osPar))
            {
                LogWrapper.Logger.Error("There's no OS partition");
                return false;
            }

            if (string.IsNullOrEmpty(imagePar))
            {
                LogWrapper.Logger.Error("There's no Image partition");
                return false;
            }

            if (string.IsNullOrEmpty(espPar))
            {
                LogWrapper.Logger.Error("There's no ESP partition");
                return false;
            }

            // local eds, local disk path directory
            m_par.csImageDrive = imagePar;
            // csImageDrive is assigned just above because, in download and RAM-disk boot modes,
            // GetOSImage searches under it.
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else if (!File.Exists(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }

            m_par.csOsPartition = osPar;
            m_par.csEspPartition = espPar;
            m_par.csDsPartition = dspPar;

            // For example, a system folder of C:\Windows\System32 has the root C:\, so the target
            // becomes C:\apps\bin\osri, while the source is <support partition>\apps\bin\osri.
            string usbPath = Path.Combine(dspPar, "apps\\bin\\osri");
            string sysPath = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), "apps\\bin\\osri");
            
            LogWrapper.Logger.Info("Onbox Cloud Restore copying from " + usbPath + " to " + sysPath);
            FileUtils.CopyDirectory(usbPath, sysPath);

            // If no disk number is found, formatting falls back to disk 0. ShrinkOSPartitionForRE
            // later receives the nullable value unchanged.
            int? localdiskNumber = OSRIDiskDetector.CurrentDiskNumber();
            uint formatDiskNumber = 0;
            if (localdiskNumber.HasValue)
            {
                formatDiskNumber = (uint)localdiskNumber.Value;
            }

            LogWrapper.Logger.Info("IsInplaceBackup:" + this.IsInplaceBackup.ToString());
            // Exactly one branch runs. The in-place branch deletes by script and only records
            // FormatDisk on failure, so the restore carries on and can still return true. The
            // other branch formats with label OS and NTFS and aborts with FormatDisk if formatting
            // fails.
            if (this.IsInplaceBackup)
            {
                // Uses the main OS partition letter from OSUtilities, not osPar, and keeps only
                // the Do_Not_Delete folder under it.
                string osPath = OSUtilities.GetMainOSPartitionLetter();
                string doNotDeleteDir = Path.Combine(osPath, "Do_Not_Delete");
                LogWrapper.Logger.Info("osDriveRoot:" + osPath + " doNotDeleteDir:" + doNotDeleteDir);

                bool resultOfDeleteDirExceptDoNodel = FileUtils.DeleteDirByScript(osPath, doNotDeleteDir);
                if (!resultOfDeleteDirExceptDoNodel)
                {
                    LogWrapper.Logger.Error("Delete Dir Except {0} Failed", doNotDeleteDir);
                    errMsgTag = CloudOSRIMsgTag.FormatDisk;
                }
            }
            else if (!diskmgmt.PartitionUtils.FormatVolume(formatDiskNumber, LABEL_OS, diskmgmt.FileSystem.NTFS))
            {
                LogWrapper.Logger.Error("Format OS partition failed");
                errMsgTag = CloudOSRIMsgTag.FormatDisk;
                return false;
            }

            if (ApplyOSImage())
            {
                // Drivers are taken from the osri\drivers folder of the image partition.
                InjetDrivers(m_par.csOsPartition, m_par.csImageDrive);

                string pk = ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(pk))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else
                {
                    if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, pk))
                    {
                        LogWrapper.Logger.Info("Apply Product Key successfully!");
                    }
                    else
                    {
                        LogWrapper.Logger.Error("Apply Product Key failed!");
                    }
                }

                // No SetupSOSBCD runs in this variant, so the SOS entry below relies on whatever
                // the ESP's SOS folder already holds. A GenerateBCD failure aborts the restore.
                bool ret = Singleton<BCDGenerator>.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}", m_par.csOsPartition, m_par.csEspPartition, ret));
                if (!ret)
                    return false;

                string outID;
                string sosBootEntryFolder = Path.Combine(m_par.csEspPartition, "EFI\\Torritix\\SOS\\BCD");
                ret = Singleton<BCDGenerator>.Instance.CreateSOSEntry("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, m_par.csEspPartition, out outID, "en-US");
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}", "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", sosBootEntryFolder, m_par.csOsPartition, ret));

                // Audit mode takes the image partition as its source drive. As in CloudOSRI, its
                // result is not checked.
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csImageDrive, m_sysCultureName);
                WinreBuilder objWinreBuilder = new WinreBuilder(m_par);
                string winrePartition = objWinreBuilder.ShrinkOSPartitionForRE(localdiskNumber);
                if (!string.IsNullOrEmpty(winrePartition))
                {
                    m_par.csWinrePartition = winrePartition;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                        return false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                    return false;
                }
                
                // Only the system image is copied here; the SOS content step used by the other two
                // variants is not run.
                CopyFileFromDownloadPlaceToLocal();

                if (SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }            

            LogWrapper.Logger.Info("End invoke with Local CloudOSRI");
            return true;
        }

        /// <summary>
        /// Create Torritix Support partition content on local disk
        /// </summary>
        /// <returns></returns>
        private bool CreateLocalTorritixSupportContent()
        {
            // The source drive depends on how SOS booted. It is the USB boot drive, the
            // download-place drive, or the drive behind \device\SOSRamDisk, which must resolve or
            // the method fails. In any other mode it stays empty.
            string srcDriver = string.Empty;

            //sos boot up from USB disk
            if (SOSUtils.SOSBootMode == SOSBootMode.FromUSB)
            {
                srcDriver = m_par.csUSBBootDrive;
            }
            else if (SOSUtils.SOSBootMode == SOSBootMode.FromDownload)
            {
                srcDriver = m_par.csImageDrive;
            }
            else if(SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk)
            {
                srcDriver = diskmgmt.PartitionUtils.GetDrivePath(@"\device\SOSRamDisk");
                if (string.IsNullOrEmpty(srcDriver))
                {
                    LogWrapper.Logger.Error("Failed to find the Ramdisk drive");
                    return false;
                }
                LogWrapper.Logger.Debug("Ramdisk Path is " + srcDriver);
            }

            LogWrapper.Logger.Debug("Enter CreateLocalTorritixSupportContent and the source driver is " + srcDriver);

            // Progress for this phase runs 0–33 while sos.wim mounts and 33–99 while it unmounts,
            // through the two handlers below.
            m_callback?.Invoke(CloudOSRIMsgTag.CreateLocalSOS, 0);

            try
            {
                // With no support partition, the method logs an error and still returns true, so
                // callers do not fail on that.
                if (!string.IsNullOrEmpty(m_par.csDsPartition))
                {
                    string sourcePath = string.Empty;
                    string targetPath = string.Empty;

                    string mountTempPath = string.Empty;
                    DismProgressCallback sosWimMountCallback = new DismProgressCallback(UnmountSosWimProgressCallBackHandler);
                    //Boot from USB(SOS0 or SOS2)
                    if ((SOSUtils.SOSBootMode == SOSBootMode.FromUSB) || (SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk))
                    {
                        // In USB and RAM-disk modes, the sources folder is copied into a work
                        // folder on the OS partition. The sos.wim there is then mounted and
                        // changed, and later moved on to the support partition.
                        sourcePath = Path.Combine(srcDriver, "sources");
                        // Substring(3) drops the first three characters of the data folder
                        // constant, so a value such as C:\Data becomes Data and is placed under
                        // the restored OS partition.
                        targetPath = Path.Combine(m_par.csOsPartition, ExcaliburDataFolder.Substring(3), "WimSOS");
                        if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                        {
                            LogWrapper.Logger.Error("Copy source folder from USB " + sourcePath + " to local " + targetPath + " failed.");
                            return false;
                        }

                        //C: path may be confuse for paint C:\その他 for Japan
                        mountTempPath = Path.Combine(m_par.csOsPartition, ExcaliburDataFolder.Substring(3), "WimTemp");
                        // CreateTempDirectory returns the created folder path or an empty string.
                        // An empty result aborts before anything is mounted.
                        mountTempPath = FileUtils.CreateTempDirectory(mountTempPath,"");
                        LogWrapper.Logger.Debug("Mount temp path:" + mountTempPath);
                        if (string.IsNullOrEmpty(mountTempPath))
                        {
                            LogWrapper.Logger.Error("Create mount temp folder failed");
                            return false;
                        }

                        string fileSOSWim = Path.Combine(targetPath, "sos.wim");
                        DismProgressCallback sosWimCallback = new DismProgressCallback(MountSosWimProgressCallBackHandler);
                        // Index 1 of sos.wim is mounted writable, since its apps folder is deleted
                        // and the change committed at the unmount below. On failure the empty temp
                        // folder is removed so no stale mount directory is left.
                        if (!DismUtils.Instance.MountImage(fileSOSWim, mountTempPath, false, 1, sosWimCallback))
                        {
                            LogWrapper.Logger.Error(string.Format("Failed to mount sos wim file:{0}", fileSOSWim));
                            FileUtils.DeleteDirQuietly(mountTempPath,true);
                            return false;
                        }
                    }

                    //Boot from download place(SOS1,SOSCache)
                    bool isOperationFailed = false;

                    // From here, failures are collected in isOperationFailed rather than returning
                    // at once, so the image is still unmounted and the temporary folders removed
                    // before false is reported. The apps folder is deleted from the mounted image
                    // only after it was copied to the support partition.
                    sourcePath = Path.Combine(mountTempPath, "apps");
                    targetPath = Path.Combine(m_par.csDsPartition, "apps");
                    if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                    {
                        LogWrapper.Logger.Error("Copy apps folder to local failed");
                        isOperationFailed = true;
                    }
                    else if ((SOSUtils.SOSBootMode == SOSBootMode.FromUSB) || (SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk))
                    {
                        if (!FileUtils.DeleteDirQuietly(sourcePath,true))
                        {
                            LogWrapper.Logger.Error("delete source apps folder failed");
                            isOperationFailed = true;
                        }
                    }

                    //Boot from USB(SOS0 or SOS2)
                    if ((SOSUtils.SOSBootMode == SOSBootMode.FromUSB) || (SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk))
                    {
                        // Unmount progress is reported through
                        // UnmountSosWimProgressCallBackHandler. The temporary mount folder is
                        // removed whether or not the unmount succeeded.
                        if (!DismUtils.Instance.UnmountImage(mountTempPath, true,sosWimMountCallback))
                        {
                            LogWrapper.Logger.Error(string.Format("Failed to unmount path:{0}", mountTempPath));
                            isOperationFailed = true;
                        }

                        FileUtils.DeleteDirQuietly(mountTempPath,true);

                        //put sos.wim back for restart sample feature
                        sourcePath = Path.Combine(m_par.csOsPartition, ExcaliburDataFolder.Substring(3), "WimSOS");
                        targetPath = Path.Combine(m_par.csDsPartition, "sources");
                        if (!FileUtils.CopyDirectoryQuietly(sourcePath, targetPath, false))
                        {
                            LogWrapper.Logger.Error("Failed to copy sos.wim from " + sourcePath + " to " + targetPath + ".");
                            isOperationFailed = true;
                        }

                        // remove the temp wim folder
                        FileUtils.DeleteDirQuietly(sourcePath, true);
                    }

                    if(isOperationFailed)
                    {
                        return false;
                    }

                    //copy logs folder
                    sourcePath = System.IO.Path.Combine(SOSUtils.GetWorkFolder(), "logs");
                    targetPath = Path.Combine(m_par.csDsPartition, "logs");
                    if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                    {
                        LogWrapper.Logger.Error("Copy logs folder to local failed");
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Can't find TorritixSupport Partition for copying SOS contents");
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Create Local TorritixSupport Content Failed: " + e.Message);
                return false;
            }

            LogWrapper.Logger.Debug("Leave CreateLocalTorritixSupportContent");
            return true;
        }

        /// <summary>
        /// Maps DISM mount progress into 0–33. For example, a Current of 60 gives 60 × 0.33 = 19.8,
        /// reported as 20, and a Current of 100 gives 33.
        /// </summary>
        private void MountSosWimProgressCallBackHandler(DismProgress progress)
        {
            m_callback?.Invoke(CloudOSRIMsgTag.CreateLocalSOS, Convert.ToInt32(progress.Current * 0.33));
        }

        /// <summary>
        /// Continues from 33. A Current of 50 gives 33 + 33 = 66, and a Current of 100 gives 33 +
        /// 66 = 99.
        /// </summary>
        private void UnmountSosWimProgressCallBackHandler(DismProgress progress)
        {
            //Show 34% - 100% in UI
            m_callback?.Invoke(CloudOSRIMsgTag.CreateLocalSOS, 33 + Convert.ToInt32(progress.Current * 0.66));
        }

        // Since OSRI Restore will recovery historyFolder, we should backup a copy of backup history xml files if any

        private bool CopyBackupHistoryFiles(string destFolder)
        {
            // The OS partition serves only as a precondition. The files come from the logs folder
            // under SOSUtils.GetWorkFolder and go to destFolder.
            if (!string.IsNullOrEmpty(m_par.csOsPartition))
            {
                LogWrapper.Logger.Info("csOsPartition found, ready to copy backup history files");
                var logDir = new DirectoryInfo(System.IO.Path.Combine(SOSUtils.GetWorkFolder(), "logs"));
                // The pattern is unanchored, so any name containing a digit, a hyphen, then later
                // any character followed by xml matches. For example, 3-history.xml and
                // backup20-1.xml match, and history.xml does not.
                var reg = new Regex("[0-9]-.*.xml");
                foreach (var path in logDir.GetFiles("*.xml", SearchOption.TopDirectoryOnly).Where(path => reg.IsMatch(path.Name)).ToList())
                {
                    // The first failed copy returns false and leaves the remaining files uncopied.
                    // An empty match list returns true.
                    if (!FileUtils.CopyFile(path.FullName, System.IO.Path.Combine(destFolder, path.Name),true, true))
                    {
                        LogWrapper.Logger.Error("Copy backup history File:" + path.FullName + " to PostOSRI Folder:" + destFolder + " failed");
                        return false;
                    }
                }
            }
            else
            {
                LogWrapper.Logger.Error("Can't find OS Partition for copying bakcup history contents");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Downloads the file at downloadPath as system_image.png into the POSTOSRI folder on the
        /// restored OS partition, creating the folder if needed. Only strings that parse as
        /// absolute URIs are fetched; an absolute local path also parses, as a file URI. Anything
        /// else is logged, and network or IO exceptions are logged and swallowed.
        /// </summary>
        public void DownloadSystemImage(string downloadPath)
        {
            try 
            {
                string newPostOSRIDir = System.IO.Path.Combine(m_par.csOsPartition, ProgramDataPOSTOSRIDirectory);
                if(!Directory.Exists(newPostOSRIDir))
                {
                    Directory.CreateDirectory(newPostOSRIDir);
                }
                string outputSystemInfoFile = System.IO.Path.Combine(newPostOSRIDir, SYSTEM_IMAGE_FILE_NAME);
                Uri uriResult;
                if (Uri.TryCreate(downloadPath, UriKind.Absolute, out uriResult))
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(downloadPath, outputSystemInfoFile);
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("downloadPath invalid");
                }
            }
            catch(Exception e)
            {
                LogWrapper.Logger.Error("Download System Image File Fail: " + e.ToString());
            }
        }

        /// <summary>
        /// Writes session data into the POSTOSRI folder by briefly pointing AppSessionManager at
        /// it, restores the previous session path, then copies the backup history XML files next to
        /// it. The folder is the same relative path as ProgramDataPOSTOSRIDirectory, joined to the
        /// OS partition.
        /// </summary>
        public void SaveAppSessionFile()
        {
            string postOSRIDir = Path.Combine(m_par.csOsPartition, "ProgramData\\Torritix\\SARemediation\\POSTOSRI\\");
            string originalSessionPath = Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath;
            Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath = postOSRIDir;
            Singleton<AppSessionManager>.Instance.SaveSessionData(true);
            Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath = originalSessionPath;
            CopyBackupHistoryFiles(postOSRIDir);
        }
        /// <summary>
        /// Copies system_image.png from the osri folder of the boot source to the OSRI folder on
        /// the restored OS partition. A missing source file just returns. In a boot mode where
        /// SystemImageSourceDirectory is null, Path.Combine throws ArgumentNullException, which the
        /// catch logs. Nothing is reported back to callers.
        /// </summary>
        private void CopyFileFromDownloadPlaceToLocal()
        {
            try
            {
                string imagePath = Path.Combine(SystemImageSourceDirectory, SYSTEM_IMAGE_FILE_NAME);
                LogWrapper.Logger.Info("CopyFileFromDownloadPlaceToLocal start and the source system image path is " + imagePath + ".");

                if (!File.Exists(imagePath))
                {
                    LogWrapper.Logger.Error("Can not find image file in USB: " + imagePath);
                    return;
                }

                string postOSRIDir = Path.Combine(m_par.csOsPartition, ProgramDataOSRIDirectory);

                if (!Directory.Exists(postOSRIDir))
                {
                    Directory.CreateDirectory(postOSRIDir);
                }

                string newSystemImagePath = Path.Combine(postOSRIDir, SYSTEM_IMAGE_FILE_NAME);
                FileUtils.CopyFile(imagePath, newSystemImagePath, true, true);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("CloudOSRIWrapper copy system image exception: " + e.Message);
            }
            LogWrapper.Logger.Info("CopyFileFromDownloadPlaceToLocal end.");
        }

        /// <summary>
        /// Calculated the source directory for system image according to the different boot mode
        /// </summary>
        private string SystemImageSourceDirectory
        {
            // USB boot reads from the boot drive. Download and RAM-disk boots read from
            // csImageDrive, so the restore method must set that first. Any other mode yields null.
            get
            {
                if (SOSUtils.SOSBootMode == SOSBootMode.FromUSB)
                {
                    return Path.Combine(m_par.csUSBBootDrive, OSRI_PATH);
                }
                else if ((SOSUtils.SOSBootMode == SOSBootMode.FromDownload) ||(SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk))
                {
                    return Path.Combine(m_par.csImageDrive, OSRI_PATH);
                }

                return null;
            }
        }

        /// <summary>
        /// Postrestore file containing session files and Image file should be place under this path
        /// </summary>
        private string ProgramDataOSRIDirectory
        {
            get
            {
                // Relative path that callers join to the OS partition. For example, E:\ plus this
                // path gives E:\ProgramData\...\OSRI\.
                return Path.Combine("ProgramData\\Torritix\\SARemediation", OSRI_PATH);
            }
        }

        /// <summary>
        /// BCKHistory folder should be put under this path
        /// </summary>
        private string ProgramDataPOSTOSRIDirectory
        {
            get
            {
                return Path.Combine("ProgramData\\Torritix\\SARemediation", POST_OSRI_PATH);
            }
        }
        /// <summary>
        /// Attached before partition lookups, so the wrapper's recreation percentage is shown under
        /// the FormatDisk phase.
        /// </summary>
        private void ObjOSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
        {
            m_callback?.Invoke(CloudOSRIMsgTag.FormatDisk, e.Percentage);
        }

        /// <summary>
        /// Applies image csImageIndex of csImageFile onto csOsPartition and forwards WIM progress
        /// to the callback. After the apply call returns, international defaults are set whenever a
        /// culture is stored, whatever ret is. Any exception is logged and yields false.
        /// </summary>
        public bool ApplyOSImage()
        {
            bool ret = false;
            LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.ApplyOSImage entry, os image: {0}, apply to: {1}, wim index: {2}.", m_par.csImageFile, m_par.csOsPartition, m_par.csImageIndex));
            try
            {
                ret = WimgUtils.ApplyImage(m_par.csImageFile, m_par.csOsPartition, ApplyImageMessageCallback, m_par.csImageIndex);
                if (!string.IsNullOrEmpty(m_sysCultureName))
                {
                    SetSetupUI(m_par.csOsPartition, m_sysCultureName);
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("CloudOSRIWrapper.ApplyOSImage ocurr exception: \r\n" + e.Message + "\r\n" + e.StackTrace);
            }

            LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.ApplyOSImage exit:{0}", ret));
            return ret;
        }

        private WimMessageResult ApplyImageMessageCallback(
                       WimMessageType messageType,
                       object message,
                       object userData)
        {
            // Only progress messages are forwarded. Every message is answered with Success, so the
            // apply keeps going.
            if (messageType == WimMessageType.Progress)
            {
                WimMessageProgress progMsg = message as WimMessageProgress;
                m_callback?.Invoke(CloudOSRIMsgTag.ApplyImage, progMsg.PercentComplete);
            }
            return WimMessageResult.Success;
        }

        /// <summary>
        /// Runs DISM's /Set-SKUIntlDefaults against the offline image in diveLetter. This sets the
        /// image's international defaults from one culture name; an empty name does nothing.
        /// </summary>
        public void SetSetupUI(string diveLetter, string lanuage = "en-US")
        {
            if (string.IsNullOrEmpty(lanuage))
            {
                return;
            }
            // Only letters, digits and hyphens may reach the command line. For example, en-US
            // passes, while a value like "en-US & x" is logged and rejected.
            if (!Regex.IsMatch(lanuage, @"^[A-Za-z0-9\-]+$"))
            {
                LogWrapper.Logger.Error("SetSetupUI: invalid language name");
                return;
            }
            try
            {
                LogWrapper.Logger.Info("SetSetupUI: " + diveLetter + ", language: " + lanuage);
                string cmd = FileUtils.TranslatePathToSysDir("cmd.exe");
                // With drive E:\ and en-US, the arguments read /C <system Dism.exe> /Image:E:\
                // /Set-SKUIntlDefaults:en-US. They run through cmd.exe in a hidden window, and the
                // launch result is not examined.
                StringBuilder argsForCmd = new StringBuilder("/C ");

                argsForCmd.Append(FileUtils.TranslatePathToSysDir("Dism.exe"));
                argsForCmd.AppendFormat(" /Image:{0} ", diveLetter);
                argsForCmd.AppendFormat("/Set-SKUIntlDefaults:{0} ", lanuage);
                ProcessHelper.LaunchApp(cmd, argsForCmd.ToString(), 0, null, ".", ProcessWindowStyle.Hidden, true);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SetSetupUI description: " + e.Message);
            }
        }

        /// <summary>
        /// Finds an image under &lt;base&gt;\osri\os. The base is the USB NTFS volume in USB boot
        /// mode, or csImageDrive in download and RAM-disk modes. It returns an empty string when
        /// that base or folder is missing or no image exists. Any .wim found anywhere below the
        /// folder is preferred over split .swm files.
        /// </summary>
        private string GetOSImage()
        {
            string basePath = string.Empty;

            // don't use file path in csImageFile here.
            if (SOSUtils.SOSBootMode == SOSBootMode.FromUSB)
            {
                if (string.IsNullOrEmpty(m_par.csUSBDrive))
                {
                    return string.Empty;
                }
                basePath = m_par.csUSBDrive;                               
            }
            else if (SOSUtils.SOSBootMode == SOSBootMode.FromDownload)
            {
                if (string.IsNullOrEmpty(m_par.csImageDrive))
                {
                    return string.Empty;
                }
                basePath = m_par.csImageDrive;
            }
            else if (SOSUtils.SOSBootMode == SOSBootMode.FromRamDisk)
            {
                if (string.IsNullOrEmpty(m_par.csImageDrive))
                {
                    return string.Empty;
                }
                basePath = m_par.csImageDrive;
            }
            else
            {
                return string.Empty;
            }

            string imageFolder = Path.Combine(basePath, "osri", "os");
            if (!Directory.Exists(imageFolder))
            {
                return string.Empty;
            }

            string[] availabeWims =
                Directory.GetFiles(imageFolder, "*.wim", SearchOption.AllDirectories);
            if (availabeWims != null && availabeWims.Length > 0)
            {
                return availabeWims.FirstOrDefault();
            }

            string[] availabeSwms =
                Directory.GetFiles(imageFolder, "*.swm", SearchOption.AllDirectories);
            if (availabeSwms != null && availabeSwms.Length > 0)
            {
                // Picks the first split part whose character before .swm is not a digit. For
                // example, install.swm is chosen and install2.swm is skipped. If every part ends
                // in a digit, the result is null.
                return availabeSwms.FirstOrDefault(s => !char.IsDigit(s.Substring(s.Length - 5, 1)[0]));
            }

            return string.Empty;
        }

        // bulk inject 
        private void InjetDrivers(string osPar, string downUSBDiskPar)
        {
            // Both the OS partition and the driver source root are required. Otherwise the method
            // logs and returns without reporting progress.
            if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(downUSBDiskPar))
            {
                LogWrapper.Logger.Error("Injet drivers error: OS parition or USB disk partition no exist!");
                return;
            }

            try
            {
                // 1. extract all drivers to a temp folder
                string srcDrvPath = Path.Combine(downUSBDiskPar, "osri\\drivers");
                // Each zip is unpacked into its own folder under drivers on the OS partition, and
                // that whole folder is then handed to AddDriver in a single call.
                string dstDrvPath = Path.Combine(osPar, "torritix\\drivers");
                if (!Directory.Exists(dstDrvPath))
                {
                    Directory.CreateDirectory(dstDrvPath);
                }
                // Progress runs 5 before extraction, 5–45 during it and 50 after it. It reaches
                // 100 when the DISM step ends, even if no session could be opened.
                m_callback?.Invoke(CloudOSRIMsgTag.InjectDrivers, 5);
                ExtractAllDrivers(srcDrvPath, dstDrvPath);
                m_callback?.Invoke(CloudOSRIMsgTag.InjectDrivers, 50);

                // 2. inject driver folder to OS partition
                DismSession ses = DismUtils.Instance.OpenSessionForWimImage(osPar);
                // A null session skips injection without logging. An opened session is always
                // closed in finally, even if AddDriver throws.
                if (ses != null)
                {
                    try
                    {
                        DismUtils.Instance.AddDriver(ses, dstDrvPath, true, true);
                    }
                    finally
                    {
                        DismUtils.Instance.CloseSessionForWimImage(ses);
                    }
                }
                m_callback?.Invoke(CloudOSRIMsgTag.InjectDrivers, 100);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, including the exception from a missing
                // osri\drivers folder, so the restore continues without drivers.
                LogWrapper.Logger.Error("Inject drivers error: " + e.Message + "\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Each zip found recursively under srcDrvPath is unpacked into a folder named after it, so
        /// a.zip becomes &lt;dst&gt;\a. A failed zip is logged and skipped, and it does not count
        /// toward progress.
        /// </summary>
        private void ExtractAllDrivers(string srcDrvPath, string dstDrvPath)
        {
            int i = 0;
            string[] drvZipFilePathLst =
                Directory.GetFiles(srcDrvPath, "*.zip", SearchOption.AllDirectories);
            foreach (string zipFilePath in drvZipFilePathLst)
            {
                try
                {
                    string zipFileName = Path.GetFileNameWithoutExtension(zipFilePath);
                    string destDir = Path.Combine(dstDrvPath, zipFileName);
                    ZipCompress zip = new ZipCompress();
                    zip.ExtractZipFile(zipFilePath, destDir);
                    i++;
                    // Maps successful extractions onto 5–45. With 4 zips, the first gives 1/4 × 40
                    // + 5 = 15 and the fourth gives 45. With no zips the loop never runs, so
                    // nothing divides by zero.
                    int value = (int)(((double)i/drvZipFilePathLst.Count())*40 + 5);
                    m_callback?.Invoke(CloudOSRIMsgTag.InjectDrivers, value);
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("Extract driver(" + zipFilePath + ") error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Copies boot files into the ESP; targetDiskLetterPar is the source of the copies. Its
        /// whole EFI tree is merged into the ESP's EFI, then its EFI\Boot folder becomes the SOS
        /// folder, and finally the ESP's own bootmgfw.efi is copied into that SOS folder.
        /// </summary>
        public bool SetupSOSBCD(string efiDiskLetterPar, string targetDiskLetterPar)
        {
            bool result = false;
            try
            {
                // Both roots must exist as directories, for example E:\ and F:\. Otherwise a
                // warning is logged and false is returned.
                if (!Directory.Exists(efiDiskLetterPar) || !Directory.Exists(targetDiskLetterPar))
                {
                    LogWrapper.Logger.Warn(string.Format("Invalid ESP or USB key path information, efiDiskLetterPar={0},uDiskLetterPar={1}", efiDiskLetterPar, targetDiskLetterPar));
                    return false;
                }

                // copy osri default bootloader
                string efiPath = Path.Combine(efiDiskLetterPar, "EFI\\");
                string targetPath = Path.Combine(targetDiskLetterPar, "EFI\\");
                // CopyDirectory takes the source first, so here the other drive's EFI tree is
                // copied into the ESP.
                result = FileUtils.CopyDirectory(targetPath, efiPath);
                LogWrapper.Logger.Info(string.Format("copy boot loader from {0} to {1}", targetPath, efiPath));

                // copy osri special bootloader
                efiPath = Path.Combine(efiDiskLetterPar, "EFI\\Torritix\\SOS\\");
                targetPath = Path.Combine(targetDiskLetterPar, "EFI\\Boot\\");
                // The source's EFI\Boot loader becomes the SOS loader under EFI\Torritix\SOS, the
                // folder that CreateSOSEntry points at afterwards.
                result = FileUtils.CopyDirectory(targetPath, efiPath);
                LogWrapper.Logger.Info(string.Format("copy torritix boot loader from {0} to {1}", targetPath, efiPath));

                // copy system default bootmgfw.efi to the SOS folder
                efiPath = Path.Combine(efiDiskLetterPar, "EFI\\Torritix\\SOS\\bootmgfw.efi");
                targetPath = Path.Combine(efiDiskLetterPar, "EFI\\Microsoft\\boot\\bootmgfw.efi");
                // This copy stays within the ESP, leaving the SOS folder with its own bootmgfw.efi
                // beside the loader copied above.
                result = FileUtils.CopyFile(targetPath, efiPath, true, true);
                LogWrapper.Logger.Info(string.Format("copy system bootmgr.efi from {0} to {1}", targetPath, efiPath));

                // The individual copy results are overwritten and appear only in the log lines;
                // whenever no exception is thrown, the method reports true.
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                LogWrapper.Logger.Error("SetupSOSBCD fail,msg=" + ex.Message + ",stack=" + ex.StackTrace);
            }

            LogWrapper.Logger.Info("SetupSOSBCD result=" + result.ToString());

            return result;
        }

        /// <summary>
        /// Returns 0 without touching the firmware when the feature.osri.bootmodectl.disabled
        /// setting is true. Otherwise it applies three BIOS settings in order: UEFI boot mode,
        /// legacy ROM off, secure boot on. It stops at the first non-zero code and returns it, so
        /// later settings are not attempted.
        /// </summary>
        private int SetUEFIBootMode()
        {
            if (((SysSettingsParser)CloudSystemSetting.GetInstace()).GetBoolValue("feature.osri.bootmodectl.disabled", false))
            {
                return 0;
            }

            // The BiosUtil path is the SOS base folder with the shared executable path appended by
            // plain string concatenation, without Path.Combine.
            string biosUtilPath = SOSUtils.GetBaseFolder() + SharedConstantsWinRE.EXE_PATH_BiosUtil;
            int result = BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.UEFIBootMode);
            if (result != 0)
            {
                LogWrapper.Logger.Error("Fail to set the boot mode to UEFI");
                return result;
            }

            result = BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.DisableLegacyRom);
            if (result != 0)
            {
                LogWrapper.Logger.Error("Fail to disable the legacy rom");
                return result;
            }

            result = BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.EnableSecureBoot);
            if (result != 0)
            {
                LogWrapper.Logger.Error("Fail to enable the secure boot");
                return result;
            }

            return 0;
        }
    }
}
