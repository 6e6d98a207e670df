/*
 * Prepares an offline Windows partition to start in audit mode, working from a download drive and
 * from zips stored beside the application. SetupAuditMode drives the sequence: it checks for the
 * unattend file, extracts the audit-control app and the after-image bundle, extracts the audit
 * installer, copies unattend.xml into the target's Windows\panther folder, and then hands off to
 * OSRIAppInstallationWrapper to prepare app installation and, when a language is given, OOBE. The
 * public helpers prepare app sources: unpacking zipped app folders and moving the appx ones aside,
 * rekeying MSI descriptions from folder names to MSI file names, and deserializing .provxml files
 * into Wapprovisioningdoc objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log;
using utilities;

namespace OSRIUtils
{
    public class AuditUtils
    {
        private const string UNATTEND_FILE_NAME = "unattend.xml";
        private const string UNATTEND_SRC_PATH = @"osri\config";
        private const string UNATTEND_DST_PATH = @"Windows\panther";
        /// <summary>
        /// Relative to the OS partition; ExtractAfterImage places the after-image bundle beneath
        /// it.
        /// </summary>
        private const string APPS_PATH = "torritix\\apps";

        private const string KIOSK_APP_SRC_PATH = @"osri\audit_control.zip";
        private const string KIOSK_APP_DST_PATH = @"Windows\panther\audit_control";
        
        // Unzip after image in following path
        private const string AFTERIMAGE_SRC_PATH = "osri\\afterimage.zip";
        private const string AFTERIMAGE_FOLDER = "afterimage";

        public static bool SetupAuditMode(string osPar, string downloadRootPath, string lang = null)
        {
            string errorMessage = String.Empty;
            bool success = false;
            try
            {
                if (string.IsNullOrWhiteSpace(osPar) ||
                    string.IsNullOrWhiteSpace(downloadRootPath))
                {
                    errorMessage = "SetupAuditMode error: OS partition letter or download drive letter can not null.";
                }
                else
                {
                    string unattendFile = Path.Combine(downloadRootPath, UNATTEND_SRC_PATH, UNATTEND_FILE_NAME);
                    if (!File.Exists(unattendFile))
                    {
                        errorMessage = string.Format("Can not find unattend file in Download Drive:{0}", unattendFile);
                    }
                    else
                    {
                        // The results of these two steps are ignored: each logs its own failure
                        // and setup continues either way.
                        SetupAuditCtrlKioskApp(osPar, unattendFile);
                        ExtractAfterImage(osPar);

                        string dstUnattendPath = Path.Combine(osPar, UNATTEND_DST_PATH);
                        if (!Directory.Exists(dstUnattendPath))
                        {
                            Directory.CreateDirectory(dstUnattendPath);
                        }

                        string dstUnattendFile = Path.Combine(dstUnattendPath, UNATTEND_FILE_NAME);
                        // The unattend copy and app preparation happen only after the audit
                        // installer extracts; otherwise its message becomes the logged error.
                        if (ExtractAuditInstaller(osPar, out errorMessage))
                        {
                            // Overwrites any unattend.xml already in the target panther folder;
                            // the wrapper calls below are given this copy's path, not the
                            // source's.
                            File.Copy(unattendFile, dstUnattendFile, true);


                            OSRIAppInstallationWrapper installWrapper = new OSRIAppInstallationWrapper();
                            string osriAppsDir = System.IO.Path.Combine(downloadRootPath, @"osri\apps");
                            if (installWrapper.PrepareAuditInstallation(osriAppsDir, osPar, dstUnattendFile, out errorMessage))
                            {
                                LogWrapper.Logger.Info("CloudOSRIWrapper.SetupAuditMode success: " + dstUnattendFile);
                                success = true;
                            }
                            else
                            {
                                LogWrapper.Logger.Info("CloudOSRIWrapper.SetupAuditMode failed. Error:" + errorMessage);
                            }

                            // The language step runs whenever lang is given, even after
                            // PrepareAuditInstallation failed, and its outcome does not change the
                            // return value.
                            if (!string.IsNullOrEmpty(lang))
                            {
                                installWrapper.PrepareLaguageOOBE(lang, dstUnattendFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This message, stack trace included, is what the final error log writes.
                errorMessage = "CloudOSRIWrapper.SetupAuditMode ocurr exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace;
            }

            if (!success)
            {
                LogWrapper.Logger.Error(errorMessage);
            }
            return success;
        }

        /// <summary>
        /// Setup Audit Use Control Kiosks App
        /// </summary>
        private static bool SetupAuditCtrlKioskApp(string osPar, string unattendFile)
        {
            if (string.IsNullOrWhiteSpace(osPar) ||
                string.IsNullOrWhiteSpace(unattendFile))
            {
                LogWrapper.Logger.Error("SetupKiosApp error: OS partition letter or unattend xml file path can not null.");
                return false;
            }

            // The zip comes from the application's own folder, not the download drive, and is
            // unpacked into osPar\Windows\panther\audit_control, the same panther folder that
            // later receives unattend.xml.
            string kioskAppZip = Path.Combine(Utils.ApplicationCurrentFolder, KIOSK_APP_SRC_PATH);
            if (!File.Exists(kioskAppZip))
            {
                LogWrapper.Logger.Error("SetupKiosApp error: Kiosk app(" + kioskAppZip + ") not exist.");
                return false;
            }

            try
            {
                string kioskAppPath = Path.Combine(osPar, KIOSK_APP_DST_PATH);
                if (!Directory.Exists(kioskAppPath))
                {
                    Directory.CreateDirectory(kioskAppPath);
                }

                ZipCompress zip = new ZipCompress();
                zip.ExtractZipFile(kioskAppZip, kioskAppPath, true, null);

                // Update unattend.xml with kiosk app path.
                UpdateUnattendWithKioskAppPath(kioskAppPath);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AuditUtils.SetupKiosApp occur exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }

            return true;
        }

        private static void UpdateUnattendWithKioskAppPath(string kioskAppPath)
        {

        }

        private static Boolean ExtractAuditInstaller(string osPar, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(osPar))
            {
                errorMessage = "System was unable to extract audit installer: OS partition letter or unattend xml file path can not null.";
                return false;
            }

            // Extracted into torritix\audit\AuditInstaller on the OS partition, beside
            // status.json.
            string auditInstallerZip = Path.Combine(Utils.ApplicationCurrentFolder, @"osri\AuditInstaller.zip");
            if (!File.Exists(auditInstallerZip))
            {
                errorMessage = "System was unable to extract audit installer: zip doesn't exist.";
                return false;
            }

            try
            {
                string appKioskPath = Path.Combine(osPar, @"torritix\audit\AuditInstaller");
                if (!Directory.Exists(appKioskPath))
                {
                    // A failed creation stops here with a message instead of letting the
                    // extraction throw.
                    bool creatSuccess = FileUtils.CreateDirQuietly(appKioskPath, false);
                    if (!creatSuccess)
                    {
                        errorMessage = "System was unable to create audit installer directory.";
                        return false;
                    }
                }

                ZipCompress zip = new ZipCompress();
                zip.ExtractZipFile(auditInstallerZip, appKioskPath, true, null);
            }
            catch (Exception ex)
            {
                errorMessage = "Error occurs while extracting audit installer. Exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unzip after image
        /// </summary>
        private static bool ExtractAfterImage(string osPar)
        {
            // Failures here only log and return false; SetupAuditMode ignores the result, so a
            // missing afterimage.zip does not stop setup.
            if(string.IsNullOrWhiteSpace(osPar))
            {
                LogWrapper.Logger.Warn("AuditUtils ExtractAfterImage, osPar is empty!");
                return false;
            }

            string afterImgZip = Path.Combine(Utils.ApplicationCurrentFolder, AFTERIMAGE_SRC_PATH);
            if (!File.Exists(afterImgZip))
            {
                LogWrapper.Logger.Warn(string.Format("AuditUtils ExtractAfterImage, [{0}] zip file doesn't exist!", afterImgZip));
                return false;
            }
            try
            {
                // Result: osPar\torritix\apps\afterimage.
                string afterImgFolder = Path.Combine(osPar, AuditUtils.APPS_PATH, AFTERIMAGE_FOLDER);
                if (!Directory.Exists(afterImgFolder))
                {
                    Directory.CreateDirectory(afterImgFolder);
                }

                ZipCompress zip = new ZipCompress();
                zip.ExtractZipFile(afterImgZip, afterImgFolder, true, null);
                LogWrapper.Logger.Info("AuditUtils ExtractAfterImage, extract zip file success!");
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AuditUtils ExtractAfterImage, exception is " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// If The app set properties as package in properties.json, it will be wraped within a zip file.
        /// This function will unpack all found zip file in sourcePath folder
        /// </summary>
        /// <param name="sourcePath">The directory, osriAppsPath.</param>
        /// <param name="appxDestPath">Destination app path</param>
        /// <returns>True indicates success, otherwise failure.</returns>
        public static bool ExtractAllFromZip(string sourcePath, string appxDestPath)
        {
            // Becomes false when any appx folder fails to copy, but the loop still goes on with
            // the remaining zips.
            bool copyPass = true;
            try
            {
                // A missing source folder returns false rather than an empty success.
                if (!Directory.Exists(sourcePath))
                {
                    LogWrapper.Logger.Warn("AuditUtils ExtractAllFromZip, " + sourcePath + " directory does not exist!");
                    return false;
                }

                DirectoryInfo dInfo = new DirectoryInfo(sourcePath);
                // Only zips directly in sourcePath are handled. Example: apps\Foo.zip unpacks to
                // apps\Foo; if a .provxml exists anywhere under it, the folder is copied to
                // appxDestPath\Foo and apps\Foo is deleted, otherwise apps\Foo stays in place.
                foreach (FileInfo file in dInfo.EnumerateFiles("*.zip"))
                {
                    try
                    {
                        ZipCompress zip = new ZipCompress();
                        string x_folder = Path.GetFileNameWithoutExtension(file.FullName);
                        string unZipPath = Path.Combine(sourcePath, x_folder);
                        zip.ExtractZipFile(file.FullName, unZipPath, true, null);

                        // If this folder is APPX format, copy it to AppxDestPath.
                        AppxProvxmlParameter parameter = new AppxProvxmlParameter();
                        int provxmlCount = Directory.EnumerateFiles(unZipPath, "*" + parameter.ProvxmlFileSuffix, SearchOption.AllDirectories).Count<string>();
                        if (provxmlCount > 0)
                        {
                            string desPath = Path.Combine(appxDestPath, Path.GetFileName(unZipPath));

                            if (!FileUtils.CopyDirectory(unZipPath, desPath))
                            {
                                LogWrapper.Logger.Warn("AuditUitls ExtractAllFromZip, failed copy " + unZipPath + " to " + desPath + "!");
                                copyPass = false;
                            }

                            // The unpacked folder is deleted even when the copy failed, leaving
                            // that app only in its original zip.
                            FileUtils.DeleteDirQuietly(unZipPath, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one zip is logged and skipped without clearing
                        // copyPass, so a bad archive by itself does not make the method return
                        // false.
                        LogWrapper.Logger.Warn("AuditUtils ExtractAllFromZip, encountered an error when extract file:" + file.FullName + ", exception detail is " + ex.ToString());
                        //this must be an invalid file, just continue
                        continue;
                    }
                }

                LogWrapper.Logger.Info("AuditUtils ExtractAllFromZip, extract zip file success!");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AuditUtils ExtractAllFromZip, exception is " + ex.ToString());
                return false;
            }
            
            return copyPass;
        }

        /// <summary>
        /// According to .msi file need to update the Description property, we search the osriAppsPath recusively.
        /// The the Dictionary that store the information.
        /// </summary>
        /// <param name="srcPath">Path of what need to search.</param>
        public static bool UpdateDescriptionOfMSI(string srcPath)
        {
            if (!Directory.Exists(srcPath))
            {
                LogWrapper.Logger.Warn("Update the description of .msi apps, directory is not exist!");
                return false;
            }

            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(srcPath);
                // Only immediate subfolders are matched against the dictionary, but MSI files are
                // searched at any depth under each one.
                foreach (DirectoryInfo subDir in dInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
                {
                    LogWrapper.Logger.Info("The directory currently being searching:" + subDir.FullName + "...");

                    foreach (FileInfo file in subDir.EnumerateFiles("*.msi", SearchOption.AllDirectories)) // Check if there is .msi under the sub folder, include sub-sub folder.
                    {
                        LogWrapper.Logger.Info("The description of " + file.FullName + " will be updated.");

                        // The description moves from the folder-name key to the key of the first
                        // MSI found, then the inner loop stops. Example: an entry for folder Foo
                        // holding Bin\Setup.msi ends up keyed Setup with the same description;
                        // folders with no matching key are left untouched.
                        if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(subDir.Name)) // If dictionary contains the assigned key, update the dictionary.
                        {
                            string description = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[subDir.Name];
                            AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Remove(subDir.Name);
                            AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Add(Path.GetFileNameWithoutExtension(file.Name), description);
                            break;
                        }
                    }
                }
                
                // True even when no entry was rekeyed or no MSI was found.
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Update the description of .msi apps, exception is:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses XMLSerializer to deserialize a list of .provxml app files.
        /// </summary>
        /// <param name="provxmlFiles">The list of .provxml files that need to be deserialized.</param>
        /// <returns>The list of the appx properties list. Result could be null, need to be check.</returns>
        public static List<Wapprovisioningdoc> DeserializeProvxmlFile(IEnumerable<FileInfo> provxmlFiles)
        {
            // Returns null for a null or empty sequence but an empty list when files were given
            // and none deserialized, so callers check for both.
            if (provxmlFiles == null || provxmlFiles.Count() <= 0)
            {
                LogWrapper.Logger.Warn("AuditUtils DeserializeProvxmlFile, There is not exist .provxml files to deserialize!");
                return null;
            }

            List<Wapprovisioningdoc> infoList = new List<Wapprovisioningdoc>();
            foreach (FileInfo provxmlFile in provxmlFiles)
            {
                Wapprovisioningdoc wapDoc = XMLHelper.Deserialize<Wapprovisioningdoc>(provxmlFile.FullName);
                if (wapDoc != null)
                {
                    infoList.Add(wapDoc);
                    // The source path is set after deserializing because ProvxmlFullName is not
                    // part of the XML.
                    wapDoc.ProvxmlFullName = provxmlFile.FullName;
                }
                else
                {
                    LogWrapper.Logger.Warn(string.Format("AuditUtils DeserializeProvxmlFile, Failed to deserialize {0}!", provxmlFile));
                }
            }

            return infoList;
        }
    }
}
