/*
 * Copies application installers onto a staged OS volume and writes unattend.xml commands that
 * install them during the auditUser pass, and separately sets the oobeSystem locale.
 * PrepareAuditInstallation copies installers from several source folders into torritix\apps and
 * its dup, sa and appx subfolders, skipping files that match the excluded-app setting loaded in
 * the constructor, then hands the target folders to BuildAppInstallerList. That method builds one
 * ordered RunSynchronous list: an optional launcher, a sysprep OOBE step, AuditInstaller-driven
 * steps for each staged installer, appx package and patch, then clean-up and a final rebooting
 * step. Files are checked on the staged volume, but command paths are rebased onto
 * m_mainOSDriveName. Two counters pass by ref through the builder methods: the Order value of each
 * command and the installer index handed to AuditInstaller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using TorritixExcaliburShare;
using TorritixExcaliburShareWinRE;
using LogWrapper;
using Microsoft.WMI.Storage;
using Newtonsoft.Json;
using SOSCore;
using UnattendUtils;
using UnattendUtils.Components;
using utilities;

namespace OSRIUtils
{
    public class OSRIAppInstallationWrapper
    {
        /// <summary>
        /// Excluded apps keyed by app type, compared without regard to case. The constructor
        /// creates it, so it is never null afterwards, though it may be empty. Each value supplies
        /// the RelativePath and Name that NeedToExclude matches against a file's folder and file
        /// name.
        /// </summary>
        private Dictionary<string, AuditInstallerConsts.AppInfo> m_excludedExcaliburApps;

        /// <summary>
        /// Reads the excluded-app setting, splits it on
        /// FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs and keeps only entries that are keys of
        /// AuditInstallerConsts.ExcludedExcaliburAppDict, copying their AppInfo. Unknown entries
        /// are logged and dropped. A repeated entry lands on the same key because the indexer
        /// assignment overwrites it. A blank setting leaves the dictionary empty, which makes every
        /// NeedToExclude call return false.
        /// </summary>
        private void InitializeExcludedExcaliburApps()
        {
            // Created before any early return, so later lookups never meet null. The ignore-case
            // comparer merges keys that differ only in case and lets NeedToExclude look up
            // ExcaliburAppType values regardless of case.
            m_excludedExcaliburApps = new Dictionary<string, AuditInstallerConsts.AppInfo>(StringComparer.OrdinalIgnoreCase);

            // string.Empty is passed as GetValue's second argument. The result is trimmed only at
            // its ends, so spaces next to separators stay inside the split entries.
            var strExcludedExcaliburApps = ((SysSettingsParser)CloudSystemSetting.GetInstace()).GetValue(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED, string.Empty).Trim();
            Logger.Debug($"[OSRI_APP_INSTALLATION]: =======excaliburAppExcludedList='{strExcludedExcaliburApps}'");

            var strNoExcludedExcaliburAppInfo = "[OSRI_APP_INSTALLATION]: There are no excluded Excalibur applicaitons.";
            if (string.IsNullOrWhiteSpace(strExcludedExcaliburApps))
            {
                Logger.Info(strNoExcludedExcaliburAppInfo);
                return;
            }

            // RemoveEmptyEntries drops the empty pieces that doubled or trailing separators
            // produce. A setting made only of separators therefore yields an empty list and
            // returns early.
            var excaliburApps = strExcludedExcaliburApps.Split(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (null == excaliburApps || 1 > excaliburApps.Count)
            {
                Logger.Info(strNoExcludedExcaliburAppInfo);
                return;
            }

            // Each entry is checked against the supported keys. For example, a setting naming one
            // known type and one unknown type ends with one dictionary entry and one warning.
            excaliburApps.ForEach(a =>
            {
                var supportedExcaliburApps = AuditInstallerConsts.ExcludedExcaliburAppDict.Keys;
                if (supportedExcaliburApps.Contains(a))
                {
                    m_excludedExcaliburApps[a] = AuditInstallerConsts.ExcludedExcaliburAppDict[a];
                }
                else
                {
                    Logger.Warn($"[OSRI Application Installation]: Invalid Excalibur application type '{a}', expected values are '{string.Join(",", supportedExcaliburApps.ToList())}'");
                }
            });

            // Reached when every entry was unknown; it logs the same message as the blank-setting
            // case.
            if (1 > m_excludedExcaliburApps.Count)
            {
                Logger.Info(strNoExcludedExcaliburAppInfo);
                return;
            }

            var strExcludedExcaliburApp = string.Join(",", m_excludedExcaliburApps.Keys.ToList());
            Logger.Info($"[OSRI Application Installation]: Excluded Excalibur applicaitons are '{strExcludedExcaliburApp}'.");
        }

        /// <summary>
        /// The drive name is set before the exclusions are loaded. Only this constructor assigns
        /// m_mainOSDriveName, so every generated command uses c:\ as the OS drive.
        /// </summary>
        public OSRIAppInstallationWrapper()
        {
            m_mainOSDriveName = @"c:\";
            InitializeExcludedExcaliburApps();
        }

        /// <summary>
        /// Preparing for windows audit installation.
        /// </summary>
        /// <param name="argUnattendXMLSource">The full path of unattend.xml within current OS-Image.</param>
        /// <param name="argErrorMessage">Error message.</param>
        /// <returns>true if preparing successfully,otherwise, false.the argErrorMessage include error detail.</returns>
        public bool PrepareAuditInstallation(string argInstallerSourceDir, string argOSDriveName, string argUnattendXMLSource, out string argErrorMessage)
        {
            // argErrorMessage is overwritten by each copy step and finally by
            // BuildAppInstallerList, so only that last call's message reaches the caller. Copy
            // failures are logged and do not stop the method.
            argErrorMessage = string.Empty;
            // Helper installers and main OS installers share this torritix\apps target.
            // BuildAppInstallerList later scans that folder first, for AfterImage.exe and the
            // other installers.
            string strAuditInstallerHelperAppTargetDir = Path.Combine(argOSDriveName, @"torritix\apps");
            int installers = 0;
            // srcDriverRoot is the root of the drive that holds the running system's System
            // folder, such as "X:\" when that folder is X:\Windows\System32. Helper and main OS
            // installers are read from there, not from argInstallerSourceDir.
            string srcDriverRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            // Only the folder part of this path is used: for root "X:\" it yields
            // "X:\apps\bin\osri". Every .msi in that folder and its subfolders is copied, not just
            // the named file.
            string strAuditInstallerHelperAppSrcDir = Path.GetDirectoryName(Path.Combine(srcDriverRoot, "apps\\bin\\osri\\HelperTool.msi"));
            // CopyInstallerApps resets installers at the start of each call, so each else-if
            // branch checks only the count from its own call.
            if (!CopyInstallerApps(strAuditInstallerHelperAppSrcDir, strAuditInstallerHelperAppTargetDir, new string[] { AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSI }, out argErrorMessage, out installers))
            {
                Logger.Warn("Copy helper installers failed. " + argErrorMessage);
            }
            else if (installers == 0)
            {
                Logger.Warn("There is no helper installer found in folder " + strAuditInstallerHelperAppTargetDir);
            }

            string strMainOSAppSrcDir = Path.Combine(srcDriverRoot, AuditInstallerConsts.MAINOS_APPS_INSTALLER_DIR);
            string strMainOSAppTargetDir = Path.Combine(argOSDriveName, @"torritix\apps");
            if (!CopyInstallerApps(strMainOSAppSrcDir, strMainOSAppTargetDir, new string[] { AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_EXE, AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSI }, out argErrorMessage, out installers))
            {
                Logger.Warn("Copy main os app installers failed.");
            }
            else if (installers == 0)
            {
                Logger.Warn("There are no any main os app installers found in folder " + argInstallerSourceDir);
            }

            // argInstallerSourceDir is copied twice with different extension filters: .exe and
            // .msi files go to dup, and .zip files go to sa.
            string strDUPInstallerTargetDir = Path.Combine(argOSDriveName, @"torritix\apps\dup");
            if (!CopyInstallerApps(argInstallerSourceDir, strDUPInstallerTargetDir, new string[] { AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_EXE, AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSI }, out argErrorMessage, out installers))
            {
                Logger.Warn("Copy exe/msi app installers failed.");
            }
            else if (installers == 0)
            {
                Logger.Warn("No exe/msi app installers found in folder : " + argInstallerSourceDir);
            }

            string strSAInstallerTargetDir = Path.Combine(argOSDriveName, @"torritix\apps\sa");
            string strAppxTargetDir = Path.Combine(argOSDriveName, @"torritix\apps\appx");
            if (!CopyInstallerApps(argInstallerSourceDir, strSAInstallerTargetDir, new string[] { AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_ZIP }, out argErrorMessage, out installers))
            {
                Logger.Warn("Copy zip app installers failed.");
            }
            else
            {
                if (installers == 0)
                {
                    Logger.Warn("No SA zip installers found in folder : " + argInstallerSourceDir);
                }
                else
                {
                    // Extraction and the MSI description update run only when at least one zip was
                    // copied. The appx folder filled here is the one BuildAppxAppInstallerList
                    // later searches for .provxml files.
                    AuditUtils.ExtractAllFromZip(strSAInstallerTargetDir, strAppxTargetDir);
                    AuditUtils.UpdateDescriptionOfMSI(strSAInstallerTargetDir);
                }
            }

            // The target folders are passed, not the sources, so the command list reflects what
            // was staged. The result of this call alone decides the return value.
            return BuildAppInstallerList(strAuditInstallerHelperAppTargetDir, strDUPInstallerTargetDir, strSAInstallerTargetDir, strAppxTargetDir, argUnattendXMLSource, out argErrorMessage);
        }

        /// <summary>
        /// Writes one value into SystemLocale, UILanguage and UserLocale of the International-Core
        /// component for the oobeSystem pass. A null or empty language counts as nothing to do and
        /// reports success. Any exception is logged and reported as false.
        /// </summary>
        public bool PrepareLaguageOOBE(string language, string argUnattendXMLSource)
        {
            if (String.IsNullOrEmpty(language)) return true;

            Logger.Info("PrepareLaguageOOBE: " + language);
            // Starts false, so an exception, or a false return from Update or Create, reports
            // failure.
            bool prepareSucceeded = false;

            var xmlPath = "//settings[@pass='oobeSystem']/component[@name='Microsoft-Windows-International-Core']";
            try
            {
                InternationalCoreComponent internalCoreComponent = new InternationalCoreComponent();
                internalCoreComponent.SystemLocale = language;
                internalCoreComponent.UILanguage = language;
                internalCoreComponent.UserLocale = language;

                // When IsExist reports true, the document is initialized and the component is
                // updated at xmlPath; otherwise it is created there. The using block disposes the
                // operation on both branches.
                using (XDocOperation<InternationalCoreComponent> xDocOperation = new XDocOperation<InternationalCoreComponent>(argUnattendXMLSource))
                {
                    if (xDocOperation.IsExist())
                    {
                        xDocOperation.Init();
                        prepareSucceeded = xDocOperation.Update(xmlPath, true, internalCoreComponent);
                    }
                    else
                    {
                        prepareSucceeded = xDocOperation.Create(xmlPath, internalCoreComponent);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("PrepareLaguageOOBE error" + ex);
                prepareSucceeded = false;
            }

            return prepareSucceeded;
        }

        /// <summary>
        /// Builds the whole auditUser RunSynchronous list and writes it to
        /// argUnattendXmlTargetPath. Order starts at 1 and rises by one only when a command is
        /// added, so Order values stay consecutive even when steps are skipped. Every step except
        /// OOBE and System Configuration depends on the validity checks below. An exception leaves
        /// bSucc false and puts its message in argErrorMessage.
        /// </summary>
        private bool BuildAppInstallerList(string argIntallerDir, string argDUPIntallertDir, string argSAIntallertDir, string strAppxTargetDir, string argUnattendXmlTargetPath, out string argErrorMessage)
        {
            bool bSucc = false;
            argErrorMessage = string.Empty;
            try
            {
                FileInfo objFileInfo = new FileInfo(argUnattendXmlTargetPath);
                // winDriveName is the root of the staged volume that holds unattend.xml. It is
                // used only to check files on that volume; the command paths use
                // m_mainOSDriveName.
                string winDriveName = objFileInfo.Directory.Root.Name;

                // intIndex is the next Order value. Example with the launcher files and
                // AuditInstaller all valid: LaunchAudit gets 1, OOBE 2, Ignore UI 3, and
                // AfterImage, if found, 4.
                uint intIndex = 1;
                string xmlPath = "//settings[@pass='auditUser']/component[@name='Microsoft-Windows-Deployment']/RunSynchronous";
                List<RunSynchronousCommand> runSynchronousCommands = new List<RunSynchronousCommand>();
                // launchPath is the path written into the command on the OS drive. srcLaunchPath
                // below is the copy that is checked on the staged volume.
                string launchPath = Path.Combine(m_mainOSDriveName, @"Windows\panther\audit_control");
                launchPath = Path.Combine(launchPath, "LaunchAudit.exe");
                string srcLaunchPath = Path.Combine(winDriveName, @"Windows\panther\audit_control", "LaunchAudit.exe");
                string srcCustomAuditPath = Path.Combine(winDriveName, @"Windows\panther\audit_control", "CustomAudit.exe");
                // The launcher step is added only when both LaunchAudit.exe and CustomAudit.exe
                // pass IsCustomApplicationValid on the staged volume.
                if (CustomLauncher.IsCustomApplicationValid(srcLaunchPath) && CustomLauncher.IsCustomApplicationValid(srcCustomAuditPath))
                {
                    // objFile points at the OS-drive path, which need not exist yet. Only its Name
                    // is read, by GetInstallerDescription, so the description can be remapped
                    // through APPS_INSTALLER_Description_Dicts.
                    FileInfo objFile = new FileInfo(launchPath);
                    RunSynchronousCommand runSynchronousCommand = new RunSynchronousCommand();
                    runSynchronousCommand.Action = "add";
                    runSynchronousCommand.Description = GetInstallerDescription(objFile);
                    runSynchronousCommand.Order = intIndex++;
                    runSynchronousCommand.Path = launchPath;
                    runSynchronousCommand.WillReboot = WillReboot.Never;
                    runSynchronousCommands.Add(runSynchronousCommand);
                }

                // The OOBE step is added without any condition, so even a list with no installers
                // runs sysprep with /oobe /quit through cmd /c.
                RunSynchronousCommand runSynchronousCommand2 = new RunSynchronousCommand();
                runSynchronousCommand2.Action = "add";
                runSynchronousCommand2.Description = "OOBE";
                runSynchronousCommand2.Order = intIndex++;
                string strOOBECommand = Path.Combine(m_mainOSDriveName, @"windows\system32\sysprep\sysprep.exe");
                strOOBECommand += " /oobe /quit";
                runSynchronousCommand2.Path = "cmd /c " + strOOBECommand;
                runSynchronousCommand2.WillReboot = WillReboot.Never;
                runSynchronousCommands.Add(runSynchronousCommand2);

                string strAuditInstallerFullPath = Path.Combine(winDriveName, @"torritix\audit\AuditInstaller", "AuditInstaller.exe");
                // bInstaller gates every later AuditInstaller-driven step. When AuditInstaller.exe
                // is missing or invalid on the staged volume, the list holds only the optional
                // launcher, OOBE and System Configuration.
                bool bInstaller = CustomLauncher.IsCustomApplicationValid(strAuditInstallerFullPath);

                if (bInstaller)
                {
                    // Runs AuditInstaller in ADD_REGKEY mode with SOSUtils.SOSBootMode as its
                    // argument, before any installer step.
                    string cmdIgnoreUI = BuildInstallerAddRegKeyPath();
                    RunSynchronousCommand descUIcmd = new RunSynchronousCommand();
                    descUIcmd.Action = "add";
                    descUIcmd.Description = "Ignore UI";
                    descUIcmd.Order = intIndex++;
                    descUIcmd.Path = cmdIgnoreUI;
                    descUIcmd.WillReboot = WillReboot.Never;
                    runSynchronousCommands.Add(descUIcmd);
                }

                // intAppIndex is the installer index handed to AuditInstaller. It starts at 0 and,
                // unlike intIndex, can skip values; see the SA step and BuildAppxAppInstallerList.
                uint intAppIndex = 0;
                if (bInstaller)
                {
                    // AfterImage.exe is searched for under the helper folder and always gets
                    // AuditInstaller index 0. If it is added, intAppIndex moves to 1; if not, the
                    // next installer also gets 0.
                    RunSynchronousCommand afterImageRunSyncCmd = getRunSynchronousCommand(argIntallerDir, "AfterImage.exe", intIndex);
                    if (afterImageRunSyncCmd != null)
                    {
                        runSynchronousCommands.Add(afterImageRunSyncCmd);
                        intIndex++;
                        intAppIndex++;
                    }
                }

                if (bInstaller)
                {
                    // The helper folder is scanned again here. AfterImage.exe, already added
                    // above, is skipped in that scan because a command with its description
                    // already exists.
                    BuildOtherAppInstallerList(argIntallerDir, ref intAppIndex, ref intIndex, ref runSynchronousCommands);
                }

                if (bInstaller)
                {
                    // Dup installers are scanned after the helper folder, so on a description
                    // clash the helper copy is kept. Dup exes get the factory-install switches.
                    BuildOtherAppInstallerList(argDUPIntallertDir, ref intAppIndex, ref intIndex, ref runSynchronousCommands, true);
                }

                if (bInstaller)
                {
                    // Appx steps follow all exe and msi installers. This call may add nothing if
                    // no provxml yields a command.
                    BuildAppxAppInstallerList(strAppxTargetDir, ref intAppIndex, ref intIndex, ref runSynchronousCommands);
                }


                if (bInstaller)
                {
                    // intAppIndex++ passes the current value and advances the counter whether or
                    // not an SA command is returned, so a missing SA msi leaves a gap in installer
                    // indexes. intIndex advances only when a command is added.
                    RunSynchronousCommand saRunSyncCmd = getSARunSynchronousCommand(argSAIntallertDir, intIndex, intAppIndex++);
                    if (saRunSyncCmd != null)
                    {
                        runSynchronousCommands.Add(saRunSyncCmd);
                        intIndex++;
                    }
                }

                // System Configuration is always added. Its command waits zero seconds, so the
                // step does no work beyond being an entry in the list.
                RunSynchronousCommand runSynchronousCommand3 = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = "System Configuration",
                    Order = intIndex++,
                    Path = "cmd /c timeout /t 0",
                    WillReboot = WillReboot.Never
                };
                runSynchronousCommands.Add(runSynchronousCommand3);

                // The patch step needs the sa folder to exist and an .msp somewhere under it.
                // BuildSAPatchInstallerPath otherwise returns an empty string, and the Length
                // check then adds no step.
                if (bInstaller && Directory.Exists(argSAIntallertDir))
                {
                    string strCmdSAPatch = BuildSAPatchInstallerPath(argSAIntallertDir);
                    if (strCmdSAPatch.Length > 0)
                    {
                        RunSynchronousCommand saPatchCmd = new RunSynchronousCommand();
                        saPatchCmd.Action = "add";
                        saPatchCmd.Description = "SupportAssist Patch";
                        saPatchCmd.Order = intIndex++;
                        saPatchCmd.Path = strCmdSAPatch;
                        saPatchCmd.WillReboot = WillReboot.Never;
                        runSynchronousCommands.Add(saPatchCmd);
                    }
                }

                // The clean-up command is built even when bInstaller is false, but it is added
                // only when bInstaller is true. It comes after every install and patch step.
                string strCmdInstallerDirClearnUp = BuildInstallerDirClearnUpPath();
                if (bInstaller)
                {
                    RunSynchronousCommand runSynchronousCommand6 = new RunSynchronousCommand();
                    runSynchronousCommand6.Action = "add";
                    runSynchronousCommand6.Description = "Clear Installation Folder";
                    runSynchronousCommand6.Order = intIndex++;
                    runSynchronousCommand6.Path = strCmdInstallerDirClearnUp;
                    runSynchronousCommand6.WillReboot = WillReboot.Never;
                    runSynchronousCommands.Add(runSynchronousCommand6);
                }

                if (bInstaller)
                {
                    // strCmdInstallerDirClearnUp is reused to hold the LOG_CSUP command. This is
                    // the last command and the only one with WillReboot.Always, so the reboot
                    // follows all other steps.
                    strCmdInstallerDirClearnUp = BuildInstallerLogSysTimePath();
                    RunSynchronousCommand sysTimecmd = new RunSynchronousCommand();
                    sysTimecmd.Action = "add";
                    sysTimecmd.Description = "Log System Time";
                    sysTimecmd.Order = intIndex++;
                    sysTimecmd.Path = strCmdInstallerDirClearnUp;
                    sysTimecmd.WillReboot = WillReboot.Always;
                    runSynchronousCommands.Add(sysTimecmd);
                }

                // Only descriptions are rebranded, replacing "Torritix " case-insensitively; paths
                // are left unchanged.
                if (Utils.IsCyberel())
                {
                    foreach (var itemRun in runSynchronousCommands)
                    {
                        string strdesc = itemRun.Description;

                        if (strdesc.IndexOf("Torritix ", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            itemRun.Description = System.Text.RegularExpressions.Regex.Replace(strdesc, "Torritix ", "Cyberel ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }
                    }
                }

                // Commands keep their insertion order. The list is written at the auditUser
                // Microsoft-Windows-Deployment RunSynchronous node, updated after Init when
                // IsExist reports true and created otherwise. The result of that call becomes the
                // method's result.
                RunSynchronous runSynchronousForUnattend = new RunSynchronous()
                {
                    RunSynchronousCommands = runSynchronousCommands
                };
                using (XDocOperation<RunSynchronous> xDocOperation = new XDocOperation<RunSynchronous>(argUnattendXmlTargetPath))
                {
                    if (xDocOperation.IsExist())
                    {
                        xDocOperation.Init();
                        bSucc = xDocOperation.Update(xmlPath, true, runSynchronousForUnattend);
                    }
                    else
                    {
                        bSucc = xDocOperation.Create(xmlPath, runSynchronousForUnattend);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; bSucc stays false.
                argErrorMessage = ex.Message;
            }

            return bSucc;
        }

        /// <summary>
        /// Produces "&lt;AuditInstaller&gt; 0 &lt;index&gt; &lt;command&gt;". For an .msi in
        /// "X:\torritix\apps\a.msi" the command is "msiexec.exe /i "c:\torritix\apps\a.msi" /QN /Le
        /// "c:\torritix\apps\logs\a.msi.log"", paths quoted. Dup exes get "/factoryinstall /s"; other
        /// exes get "/quiet /s /norestart /install".
        /// </summary>
        private string BuildInstallerPathInUnattendXml(FileInfo argInstallerFile, uint argInstallerIndex, bool isDup = false)
        {
            // argInstallerIndex is written unchanged. Callers supply it from intAppIndex, or 0 for
            // AfterImage.
            string strMainOSDriveName = m_mainOSDriveName;
            string strAuditInstallerFullPath = Path.Combine(strMainOSDriveName, @"torritix\audit\AuditInstaller");
            strAuditInstallerFullPath = Path.Combine(strAuditInstallerFullPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);
            StringBuilder sb = new StringBuilder();
            sb.Append(strAuditInstallerFullPath);
            sb.Append(" ");
            sb.Append(AuditInstallerModeNames.INSTALLATION);
            sb.Append(" ");
            sb.Append(argInstallerIndex);
            // Swaps the staged volume's root, such as "X:\", for m_mainOSDriveName, so the command
            // points to where the file will be on the OS drive.
            string installerPath = argInstallerFile.FullName.Replace(argInstallerFile.Directory.Root.Name, strMainOSDriveName);
            // The extension is lowercased, so "A.MSI" also takes the msiexec branch. Any other
            // extension, not only .exe, takes the quoted-executable branch.
            if (argInstallerFile.Extension.ToLower() == ".msi")
            {
                // installerPath64 is the log file path, and it keeps the installer's extension.
                string installerPath64 = BuildInstallerLogPath(strMainOSDriveName, argInstallerFile.Name);
                sb.Append(" ");
                sb.Append("msiexec.exe");
                sb.Append(" ");
                sb.Append(string.Format(@"/i ""{0}"" /QN /Le ""{1}""", installerPath, installerPath64));
            }
            else
            {
                sb.Append(" ");
                sb.Append("\"" + installerPath + "\"");
                if (isDup)
                {
                    sb.Append(@" /factoryinstall /s");
                }
                else
                {
                    sb.Append(" /quiet /s /norestart /install");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds "&lt;OS
        /// drive&gt;torritix\audit\AuditInstaller\&lt;AUDIT_INSTALLER_PROCESS_NAME&gt;
        /// &lt;ADD_REGKEY&gt; &lt;SOSBootMode&gt;". Unlike the installer steps, it carries no
        /// index.
        /// </summary>
        private string BuildInstallerAddRegKeyPath()
        {
            string strAuditInstallerFullPath = Path.Combine(m_mainOSDriveName, @"torritix\audit\AuditInstaller");
            strAuditInstallerFullPath = Path.Combine(strAuditInstallerFullPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);
            StringBuilder sb = new StringBuilder();
            sb.Append(strAuditInstallerFullPath);
            sb.Append(" ");
            sb.Append(AuditInstallerModeNames.ADD_REGKEY);
            sb.Append(" " + SOSUtils.SOSBootMode);
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same AuditInstaller path as the other builders, with CLEAN_UP as the only
        /// argument.
        /// </summary>
        private string BuildInstallerDirClearnUpPath()
        {
            StringBuilder sb = new StringBuilder();
            string strAuditInstallerFullPath = Path.Combine(m_mainOSDriveName, @"torritix\audit\AuditInstaller");
            strAuditInstallerFullPath = Path.Combine(strAuditInstallerFullPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);
            sb.Append(strAuditInstallerFullPath);
            sb.Append(" ");
            sb.Append(AuditInstallerModeNames.CLEAN_UP);
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern, with LOG_CSUP as the only argument; it is used for the final, rebooting
        /// step.
        /// </summary>
        private string BuildInstallerLogSysTimePath()
        {
            StringBuilder sb = new StringBuilder();
            string strAuditInstallerFullPath = Path.Combine(m_mainOSDriveName, @"torritix\audit\AuditInstaller");
            strAuditInstallerFullPath = Path.Combine(strAuditInstallerFullPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);
            sb.Append(strAuditInstallerFullPath);
            sb.Append(" ");
            sb.Append(AuditInstallerModeNames.LOG_CSUP);
            return sb.ToString();
        }

        /// <summary>
        /// Puts the log under torritix\apps\logs on the given drive and appends ".log" to the full
        /// file name. For example, "p.msp" with drive "c:\" yields
        /// "c:\torritix\apps\logs\p.msp.log".
        /// </summary>
        private string BuildInstallerLogPath(string argMainOSDriveName, string argInstallerName)
        {
            string installerPath64 = Path.Combine(argMainOSDriveName, @"torritix\apps\logs");
            installerPath64 = Path.Combine(installerPath64, argInstallerName) + ".log";
            return installerPath64;
        }

        /// <summary>
        /// Derives a step description from the file name and maps it through
        /// APPS_INSTALLER_Description_Dicts. It may return an empty string, which
        /// BuildOtherAppInstallerList treats as a reason to skip the file.
        /// </summary>
        private string GetInstallerDescription(FileInfo argInstallerFile)
        {
            string description = string.Empty;
            // The last dot splits off the extension: "Agent.Setup.exe" gives "Agent.Setup". A dot
            // at index 0, as in ".msi", or no dot at all keeps the whole name.
            int greaterIndex = argInstallerFile.Name.LastIndexOf('.');
            if (greaterIndex > 0)
            {
                description = argInstallerFile.Name.Substring(0, greaterIndex);
            }
            else
            {
                description = argInstallerFile.Name;
            }

            // The lookup uses the name without its extension, so dictionary keys must not include
            // extensions. The mapped value replaces the name before the WinRE and length rules
            // below.
            if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(description))
            {
                description = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[description];
            }

            // Without a WinRE partition, the WinServiceAppName and SAUpdatePluginName entries get
            // an empty description, which drops them from the installer lists. The comparison uses
            // the mapped name.
            bool bhasWinRE = OSRIPartitionWrapper.HasPartition(PartitionType.WinRE);
            if (!bhasWinRE)
            {
                if (MainOSContents.WinServiceAppName.CompareTo(description) == 0 || MainOSContents.SAUpdatePluginName.CompareTo(description) == 0)
                {
                    return string.Empty;
                }
            }

            // Longer names are cut to MAX_APP_TITLE_LENGTH characters and ELLIPSIS is appended, so
            // the result can exceed the limit by the ellipsis length.
            if (description.Length > AuditInstallerConsts.MAX_APP_TITLE_LENGTH)
            {
                description = description.Substring(0, AuditInstallerConsts.MAX_APP_TITLE_LENGTH) + AuditInstallerConsts.ELLIPSIS;
            }

            return description;
        }

        /// <summary>
        /// Excludes a file only when all three match for the given type: the type is configured,
        /// the file's folder ends with that entry's RelativePath, and the file name equals its
        /// Name, both ignoring case. Example with RelativePath "bin\x" and Name "a.msi":
        /// "D:\s\bin\x\a.msi" is excluded, but "D:\s\a.msi" is not.
        /// </summary>
        private bool NeedToExclude(string fileName, string directoryName, string appType)
        {
            // A blank file or folder name counts as no match rather than an error.
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(directoryName))
            {
                return false;
            }

            // represent the file belongs to excluded excalibur apps if it is in the inner dict.
            if (null == m_excludedExcaliburApps || 1 > m_excludedExcaliburApps.Count || !m_excludedExcaliburApps.Keys.Contains(appType))
            {
                return false;
            }

            // FileInfo.DirectoryName has no trailing separator except for files directly under a
            // drive root. A RelativePath that ends in a separator therefore does not match files
            // in subfolders.
            if (!directoryName.EndsWith(m_excludedExcaliburApps[appType].RelativePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            //if parts of the agent/plugin/helper is equal the excluded excalibur applicaiton
            return string.Equals(fileName, m_excludedExcaliburApps[appType].Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file is excluded if it matches any of the Agent, Plugin or Helper entries. The early
        /// check skips all three lookups when nothing is configured.
        /// </summary>
        private bool NeedToExclude(FileInfo objFile)
        {
            if (null == m_excludedExcaliburApps || 1 > m_excludedExcaliburApps.Count)
            {
                //no config, or no feature switch, no require to exclude.
                return false;
            }

            string fileName = objFile.Name;
            string dirName = objFile.DirectoryName;
            return NeedToExclude(fileName, dirName, ExcaliburAppType.Agent) || NeedToExclude(fileName, dirName, ExcaliburAppType.Plugin) || NeedToExclude(fileName, dirName, ExcaliburAppType.Helper);
        }

        /// <summary>
        /// Copies files whose lowercased extension is in extensions from sourcePath, and
        /// recursively from every subfolder, into the single flat destinatePath, counting the
        /// copies in installers. A missing source or an empty extension list counts as success with
        /// 0 copies. The first failed copy stops the whole walk with false and a message; files
        /// copied before that remain in place.
        /// </summary>
        private bool CopyInstallerApps(string sourcePath, string destinatePath, string[] extensions, out string errorMessage, out int installers)
        {
            errorMessage = string.Empty;
            installers = 0;
            if (!Directory.Exists(sourcePath))
            {
                //consider source directory is not existed as an success.
                return true;
            }

            if (0 == extensions.Length)
            {
                return true;
            }

            // Files at this level are handled before subfolders. Each file is checked for
            // exclusion before its extension, so an excluded file is logged even when its
            // extension would not have been copied.
            string[] files = Directory.GetFiles(sourcePath);
            if (null != files)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo objFile = new FileInfo(files[i]);

                    if (NeedToExclude(objFile))
                    {
                        Logger.Info($@"[OSRI]: Excalibur application installer {objFile.Name} is excluded.");
                        continue;
                    }

                    foreach (var item in extensions)
                    {
                        // Entries of extensions must be lowercase with a leading dot, because they
                        // are compared with FileInfo.Extension after ToLower.
                        if (item == objFile.Extension.ToLower())
                        {
                            // Subfolder structure is dropped: sourcePath\a\x.msi and
                            // sourcePath\x.msi both target destinatePath\x.msi.
                            string destinationFileFullPath = Path.Combine(destinatePath, objFile.Name);
                            if (FileUtils.CopyFileQuietly(objFile.FullName, destinationFileFullPath))
                            {
                                Logger.Info($@"Installer {objFile.Name} was copied to {destinatePath}.");
                                installers += 1;
                            }
                            else
                            {
                                errorMessage = $@"Failed to copy installer app {objFile.Name} to folder {destinatePath}.";
                                return false;
                            }
                        }
                    }
                }
            }

            // errorMessage is passed into the recursion, so a nested failure's message is what the
            // caller sees. A subfolder's count is added only when its walk succeeds.
            string[] subDirs = Directory.GetDirectories(sourcePath);
            for (int j = 0; j < subDirs.Length; j++)
            {
                int count = 0;
                if (CopyInstallerApps(subDirs[j], destinatePath, extensions, out errorMessage, out count))
                {
                    installers += count;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private bool DetermineMainOSDriveName(int intTargetDiskNumber, out string argMainOSDriveName, out string argErrorMessage)
        {
            bool bSucc = false;
            argErrorMessage = string.Empty;
            argMainOSDriveName = string.Empty;
            int intMainOSPartitionNumber = 'C';
            string gptTypeMSBasicDataPartition = "{" + "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7".ToUpper() + "}";
            try
            {
                var allPartitions = MSFT_PARTITION.GetInstances();
                foreach (MSFT_PARTITION objMSFT_PARTITION in allPartitions)
                {
                    if (string.IsNullOrEmpty(objMSFT_PARTITION.GptType))
                    {
                        if (objMSFT_PARTITION.IsActive && objMSFT_PARTITION.DiskNumber < intTargetDiskNumber)
                        {
                            intMainOSPartitionNumber++;
                        }
                    }
                    else if (objMSFT_PARTITION.DiskNumber < intTargetDiskNumber && objMSFT_PARTITION.GptType.ToUpper() == gptTypeMSBasicDataPartition)
                    {
                        intMainOSPartitionNumber++;
                    }
                }

                argMainOSDriveName = ((char)intMainOSPartitionNumber).ToString() + @":\";
                Logger.Info($@"The drive name of main OS volume was determined as {argMainOSDriveName}.");
                bSucc = true;
            }
            catch (Exception ex)
            {
                argErrorMessage = ex.Message;
            }

            return bSucc;
        }

        /// <summary>
        /// intAppIndex, the app counter, becomes the AuditInstaller index argument, and intIndex, the
        /// command counter, becomes Order, as in BuildAppInstallerList.
        /// </summary>
        private void BuildOtherAppInstallerList(string argIntallerDir, ref uint intAppIndex, ref uint intIndex, ref List<RunSynchronousCommand> runsynccmds, bool isDup = false)
        {
            // A missing folder adds nothing and leaves both counters unchanged.
            if (!Directory.Exists(argIntallerDir))
            {
                return;
            }
            // Only files directly in the folder are listed. Order values follow the order
            // Directory.GetFiles returns, which is not guaranteed to be sorted.
            string[] installerFiles = Directory.GetFiles(argIntallerDir);
            for (int i = 0; i < installerFiles.Length; i++)
            {
                FileInfo objFile = new FileInfo(installerFiles[i]);
                // A file is skipped when its description is empty (see GetInstallerDescription) or
                // when an earlier command has the same description. An
                // installer with the same base name in both the helper folder and the dup folder
                // is therefore added only once. The helper folder is scanned first, so its copy
                // wins.
                if (string.IsNullOrEmpty(GetInstallerDescription(objFile)) || runsynccmds.Exists(p => { return string.Equals(p.Description, GetInstallerDescription(objFile), StringComparison.OrdinalIgnoreCase); }))
                {
                    continue;
                }

                // Signature checks apply only outside the dup folder. A non-dup file that fails
                // IsCustomApplicationValid is still added when its extension is .msi in any case,
                // and is skipped otherwise. Dup files are added without the check.
                if (!isDup&&!CustomLauncher.IsCustomApplicationValid(objFile.FullName))
                {
                    Logger.Info(string.Format("The file {0} does not pass the signature verification.", objFile.FullName));
                    if (string.Compare(AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSI, Path.GetExtension(objFile.FullName), true) != 0)
                    {
                        Logger.Info(string.Format("Skip the file {0}, as it fails in the signature verification and it is not a *.msi installer.", objFile.FullName));
                        continue;
                    }
                }

                // intAppIndex is incremented even if a later step throws. Consumed indexes are never
                // reused.
                string cmdInstaller = BuildInstallerPathInUnattendXml(objFile, intAppIndex++, isDup);
                RunSynchronousCommand runSynchronousCommand4 = new RunSynchronousCommand();
                runSynchronousCommand4.Action = "add";
                runSynchronousCommand4.Description = GetInstallerDescription(objFile);
                // Order and the installer index advance together here, once for each added file.
                runSynchronousCommand4.Order = intIndex++;
                runSynchronousCommand4.Path = cmdInstaller;
                runSynchronousCommand4.WillReboot = WillReboot.Never;
                runsynccmds.Add(runSynchronousCommand4);
            }

            return;
        }

        /// <summary>
        /// Returns an msiexec /p command for the first .msp found anywhere under the folder, in
        /// Directory.GetFiles order, or an empty string when there is none. Unlike installer steps,
        /// this command is not wrapped in AuditInstaller and has no index.
        /// </summary>
        private string BuildSAPatchInstallerPath(string argIntallerDir)
        {
            string strMainOSDriveName = m_mainOSDriveName;

            string[] fileEntries = Directory.GetFiles(argIntallerDir, "*", SearchOption.AllDirectories);
            for (int i = 0; i < fileEntries.Length; i++)
            {
                FileInfo objFile = new FileInfo(fileEntries[i]);
                if (AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSP == objFile.Extension.ToLower())
                {
                    StringBuilder sb = new StringBuilder();
                    string installerPath64 = BuildInstallerLogPath(strMainOSDriveName, objFile.Name);
                    // The patch path is rebased onto the OS drive the same way as installer paths,
                    // and its log goes to torritix\apps\logs under the patch's full name plus
                    // ".log".
                    string installerPath = objFile.FullName.Replace(objFile.Directory.Root.Name, strMainOSDriveName);

                    sb.Append("msiexec.exe");
                    sb.Append(" ");
                    sb.Append(string.Format(@"/p ""{0}"" /QN /Le ""{1}""", installerPath, installerPath64));
                    return sb.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// As in BuildOtherAppInstallerList, intAppIndex feeds the AuditInstaller index argument and
        /// intIndex feeds Order. A provxml only produces a command when it has an AppXPath parm and
        /// its batch file could be written.
        /// </summary>
        private void BuildAppxAppInstallerList(string strAppxTargetDir, ref uint intAppIndex, ref uint intIndex, ref List<RunSynchronousCommand> runsynccmds)
        {
            // A missing appx folder adds nothing and leaves both counters unchanged.
            if (!Directory.Exists(strAppxTargetDir))
            {
                Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, directory not exist.");
                return;
            }
            try
            {
                // csAppxProvxml supplies the provxml suffix, the parm names and the AUMIDs
                // details. vcAppxDism supplies the pieces of the install command line and the
                // batch file suffix.
                AppxProvxmlParameter csAppxProvxml = new AppxProvxmlParameter();
                DISMAppxParameter vcAppxDism = new DISMAppxParameter();

                DirectoryInfo appxParentDir = new DirectoryInfo(strAppxTargetDir);
                // Provxml files are found at any depth under the appx folder.
                IEnumerable<FileInfo> strProvxmlInfos = appxParentDir.EnumerateFiles("*" + csAppxProvxml.ProvxmlFileSuffix, SearchOption.AllDirectories);

                if (strProvxmlInfos.Count() <= 0)
                {
                    Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, can not find any .provxml files!");
                    return;
                }

                // All found files are deserialized together. The loop below then handles each
                // definition on its own, so one bad provxml does not block the others unless an
                // exception is thrown.
                List<Wapprovisioningdoc> objProvxmlDefinitions = AuditUtils.DeserializeProvxmlFile(strProvxmlInfos);
                if (objProvxmlDefinitions == null || objProvxmlDefinitions.Count() <= 0)
                {
                    Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, can not find deserialized .provxml objects!");
                    return;
                }

                for (int i = 0; i < objProvxmlDefinitions.Count(); i++)
                {
                    string AppxPath = null;
                    string LicensePath = null;
                    string DependencyPackages = null;
                    bool bFileMissing = false;

                    // The null-conditional chain turns a definition without Characteristic or
                    // SubCharacteristic into a null list, which is logged and skipped.
                    List<Parm> strParmList = objProvxmlDefinitions[i]?.Characteristic?.SubCharacteristic?.Parm;

                    if (strParmList == null || strParmList.Count() <= 0)
                    {
                        Logger.Warn($"OSRIAppInstallationWrapper BuildAppxAppInstallerList, the parm collection of {objProvxmlDefinitions[i]} is null or empty.");
                        continue;
                    }

                    // Parms are read in file order and fill three slots: AppxPath, LicensePath and
                    // DependencyPackages. A parm with a blank value is skipped, and unknown names
                    // are only logged.
                    foreach (Parm item in strParmList)
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.Value))
                        {
                            Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, the " + objProvxmlDefinitions[i].ProvxmlFullName + " definition invalid!");
                            continue;
                        }

                        if (item.Name.Equals(csAppxProvxml.AppXPath_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            // FirstOrDefault returns null when the named file is missing under the
                            // appx folder; this provxml then gets no command, and the next is read.
                            string appxfile = appxParentDir.EnumerateFiles(Path.GetFileName(item.Value), SearchOption.AllDirectories).FirstOrDefault()?.FullName;
                            if (appxfile == null)
                            {
                                bFileMissing = true;
                                break;
                            }
                            // Only the file name of the parm value was searched, so the first file
                            // with that name anywhere under the appx folder is taken. Its root is
                            // then removed and the OS drive prepended:
                            // "X:\torritix\apps\appx\p\A.appx" becomes
                            // "c:\torritix\apps\appx\p\A.appx", prefixed by PackagePathCmd.
                            string AppxPathInUnattendXml = Path.Combine(m_mainOSDriveName, appxfile.Substring(Path.GetPathRoot(appxfile).Length));
                            AppxPath = vcAppxDism.PackagePathCmd + AppxPathInUnattendXml;
                        }
                        else if (item.Name.Equals(csAppxProvxml.LicensePath_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            // The license lookup uses the same name-only search and rebasing. A
                            // missing license file also marks this provxml as having a missing
                            // file.
                            string licensefile = appxParentDir.EnumerateFiles(Path.GetFileName(item.Value), SearchOption.AllDirectories).FirstOrDefault()?.FullName;
                            if (licensefile == null)
                            {
                                bFileMissing = true;
                                break;
                            }
                            string LicensePathInUnattendXml = Path.Combine(m_mainOSDriveName, licensefile.Substring(Path.GetPathRoot(licensefile).Length));
                            LicensePath = vcAppxDism.LicensePathCmd + LicensePathInUnattendXml;
                        }
                        else if (item.Name.Equals(csAppxProvxml.DependencyPackages_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            // The dependency value is split on DependencyPackageSparator.
                            // AppxFileSuffix is appended to each name before the search, so the
                            // provxml lists names without that suffix.
                            string[] strDependencyPackageNames = item.Value.Split(csAppxProvxml.DependencyPackageSparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (strDependencyPackageNames.Length == 0)
                            {
                                Logger.Info("OSRIAppInstallationWrapper BuildAppxAppInstallerList, " + objProvxmlDefinitions[i].ProvxmlFullName + " does not exist dependency package definition!");
                                // This break ends the scan of this provxml's remaining parms while
                                // bFileMissing is still false, so a command can still be built
                                // from the parms read before it.
                                break;
                            }
                            foreach (string packageName in strDependencyPackageNames)
                            {
                                string dependencyFile = appxParentDir.EnumerateFiles(packageName + csAppxProvxml.AppxFileSuffix, SearchOption.AllDirectories).FirstOrDefault()?.FullName;
                                if (dependencyFile == null)
                                {
                                    bFileMissing = true;
                                    // This break leaves only the dependency loop, but bFileMissing
                                    // makes the provxml yield no command.
                                    break;
                                }
                                string dependencyPathInUnattendXml = Path.Combine(m_mainOSDriveName, dependencyFile.Substring(Path.GetPathRoot(dependencyFile).Length));
                                // Each dependency appends DependencyPackagePath plus its rebased
                                // path. The string starts as null, and concatenating onto null
                                // yields just the appended text.
                                DependencyPackages += vcAppxDism.DependencyPackagePath + dependencyPathInUnattendXml;
                            }
                        }
                        else
                        {
                            Logger.Debug("OSRIAppInstallationWrapper BuildAppxAppInstallerList, Parm name:" + item.Name + " this value is not handled.");
                        }
                    }

                    // A missing file takes precedence over everything else. A provxml without an
                    // AppxPath parm produces no command and logs nothing here.
                    if (bFileMissing)
                    {
                        Logger.Warn($"OSRIAppInstallationWrapper BuildAppxAppInstallerList, a file named in {objProvxmlDefinitions[i].ProvxmlFullName} is missing.");
                    }
                    else if (!string.IsNullOrEmpty(AppxPath))
                    {
                        // Without a license parm, SkipLicenseCmd fills the license slot so the
                        // command line stays complete.
                        if (string.IsNullOrEmpty(LicensePath))
                        {
                            LicensePath = vcAppxDism.SkipLicenseCmd;
                        }

                        // The pieces are joined in a fixed order: head, package, dependencies
                        // (possibly empty), license, tail. Nothing is inserted between them, so
                        // any spacing must come from the DISMAppxParameter values themselves.
                        string AppxInstallCmdLine = vcAppxDism.InstallSyntaxHead + AppxPath + DependencyPackages + LicensePath + vcAppxDism.InstallSyntaxTail;
                        Logger.Info("Appx app installation command is:" + AppxInstallCmdLine);
                        // The step description and batch name come from the AUMIDs file beside the
                        // provxml, or from the unknown-app placeholder when that file cannot be
                        // read.
                        string AppxFileName = GetAppxFileNameByProvxml(objProvxmlDefinitions[i].ProvxmlFullName);
                        // The command line is written into a batch file in the appx folder, and
                        // AuditInstaller later runs that batch from its OS-drive path. A null or
                        // blank result means the folder was missing or the write failed.
                        string AppxBatchFile = GetInstallAppxBatchCmd(strAppxTargetDir, AppxFileName, AppxInstallCmdLine);
                        if (string.IsNullOrWhiteSpace(AppxBatchFile))
                        {
                            Logger.Warn($"OSRIAppInstallationWrapper BuildAppxAppInstallerList, executable command of {objProvxmlDefinitions[i]} generating failed.");
                            continue;
                        }

                        string strAuditInstallerFullPath = Path.Combine(m_mainOSDriveName, @"torritix\audit\AuditInstaller");
                        strAuditInstallerFullPath = Path.Combine(strAuditInstallerFullPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);

                        StringBuilder sb = new StringBuilder();
                        sb.Append(strAuditInstallerFullPath);
                        sb.Append(" ");
                        sb.Append(AuditInstallerModeNames.INSTALLATION);
                        sb.Append(" ");
                        sb.Append(intAppIndex++);
                        sb.Append(" \"" + AppxBatchFile + "\"");
                        Logger.Debug("Appx app:" + AppxFileName + " installation command in unattend.xml is:" + sb.ToString());

                        // Commands longer than 259 characters are dropped rather than truncated.
                        // intAppIndex was already incremented above, so that installer index is
                        // consumed without a command.
                        if (sb.Length > 259)
                        {
                            Logger.Warn($"The command line length of install appx app exceeds the maximum length(){259} of <Path> in unattend.xml, and this command is:{sb.ToString()}");
                            continue;
                        }

                        RunSynchronousCommand runSynchronousCommand = new RunSynchronousCommand();
                        runSynchronousCommand.Action = "add";
                        // The description is the AUMIDs-derived name, not a
                        // GetInstallerDescription result. It is not checked against earlier
                        // descriptions and is not subject to the WinRE or length rules.
                        runSynchronousCommand.Description = AppxFileName;
                        runSynchronousCommand.Order = intIndex++;
                        runSynchronousCommand.Path = sb.ToString();
                        runSynchronousCommand.WillReboot = WillReboot.Never;
                        runsynccmds.Add(runSynchronousCommand);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining provxmls. Commands and counter changes made
                // before it stay, because both are shared by ref.
                Logger.Error("OSRIAppInstallationWrapper BuildAppxAppInstallerList, exception detail is " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the app name from the AUMIDsFileName file in the provxml's folder. The
        /// UnknownPreInstalldApp placeholder is returned when that file is missing, longer than 259
        /// bytes or unreadable.
        /// </summary>
        private string GetAppxFileNameByProvxml(string provxmlPath)
        {
            AppxProvxmlParameter csAppxProvxml = new AppxProvxmlParameter();
            string strAppxFileName = csAppxProvxml.UnknownPreInstalldApp;

            string AUMIDsFileName = Path.Combine(Path.GetDirectoryName(provxmlPath), csAppxProvxml.AUMIDsFileName);

            if (!File.Exists(AUMIDsFileName))
            {
                Logger.Warn("The AUMIDs file:" + AUMIDsFileName + " does not exist.");
                return strAppxFileName;
            }

            try
            {
                byte[] strAppxFileByte = null;
                using (FileStream fsAUMIDsInfo = new FileStream(AUMIDsFileName, FileMode.Open))
                {
                    // The cap counts the file's bytes. The file is read whole, decoded with
                    // Encoding.Default and trimmed, so surrounding spaces and line breaks are
                    // dropped.
                    if (fsAUMIDsInfo.Length <= 259)
                    {
                        strAppxFileByte = new byte[fsAUMIDsInfo.Length];
                        fsAUMIDsInfo.Read(strAppxFileByte, 0, strAppxFileByte.Length);
                        strAppxFileName = System.Text.Encoding.Default.GetString(strAppxFileByte).Trim();
                    }
                    else
                    {
                        Logger.Warn("The appx file name in " + AUMIDsFileName + " exceeds maximum length.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("OSRIAppInstallationWrapper GetAppxFileNameByProvxml, failed to obtain file name by " + AUMIDsFileName + ", exception detail is " + e.ToString());
            }

            return strAppxFileName;
        }

        /// <summary>
        /// Writes batContent to a file named after appxFileName plus BatchInstall_Suffix in
        /// batSavedPath and returns that file's path rebased onto the OS drive. It returns null
        /// when the folder is missing or the write throws.
        /// </summary>
        private string GetInstallAppxBatchCmd(string batSavedPath, string appxFileName, string batContent)
        {
            if (!Directory.Exists(batSavedPath))
            {
                Logger.Warn("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, " + batSavedPath + " directory that will be saved batch file does not exist.");
                return null;
            }

            // A fresh GUID is the default name; it is replaced below by appxFileName when that
            // name is usable.
            string strBatFileName = Guid.NewGuid().ToString();
            // A blank name, or one with characters invalid in file names, keeps the GUID, so the
            // batch name then differs from the step description.
            if (string.IsNullOrWhiteSpace(appxFileName) || appxFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Logger.Warn("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, The file name of " + appxFileName + " have invalid characters.");
            }
            else
            {
                strBatFileName = appxFileName;
            }
            Logger.Debug("The appx app name is:" + strBatFileName);

            DISMAppxParameter vcAppxDism = new DISMAppxParameter();
            string strBatFilePath = Path.Combine(batSavedPath, strBatFileName + vcAppxDism.BatchInstall_Suffix);
            // A name another app's batch file already took (the same AUMIDs file, or the unknown
            // app's name) falls back to a GUID too, so no batch file is overwritten.
            if (File.Exists(strBatFilePath))
            {
                strBatFilePath = Path.Combine(batSavedPath, Guid.NewGuid().ToString() + vcAppxDism.BatchInstall_Suffix);
            }

            try
            {
                Logger.Info("The content of batch file is:" + batContent);
                File.WriteAllText(strBatFilePath, batContent);
                // Rebases the saved batch path onto the main OS drive. For example,
                // "X:\torritix\apps\appx\App.bat" becomes "c:\torritix\apps\appx\App.bat".
                return Path.Combine(m_mainOSDriveName, strBatFilePath.Substring(Path.GetPathRoot(strBatFilePath).Length));
            }
            catch (Exception e)
            {
                Logger.Error("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, generating batch file in " + strBatFilePath + " failed, exception detail is " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Finds appName anywhere under installDir. When the first match passes
        /// IsCustomApplicationValid, it returns a step with Order index and AuditInstaller index 0.
        /// It returns null when the folder or file is missing, the check fails, or an exception is
        /// thrown; the caller advances its counters only on a non-null result.
        /// </summary>
        private RunSynchronousCommand getRunSynchronousCommand(string installDir, string appName, uint index)
        {
            if (!Directory.Exists(installDir))
            {
                Logger.Warn("OSRIAppInstallationWrapper getRunSynchronousCommand(string, string, unit), " + installDir + " was not found.");
                return null;
            }

            try
            {
                var files = Directory.GetFiles(installDir, appName, SearchOption.AllDirectories);
                if (files == null || 0 == files.Length)
                {
                    Logger.Warn(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", appName, installDir));
                    return null;
                }

                // Only the first match is used; further copies in other subfolders are ignored.
                var file = files[0];
                FileInfo objFile = new FileInfo(file);
                // A file that fails the check yields null without a log line, so the step is then
                // absent from the list.
                if (CustomLauncher.IsCustomApplicationValid(file))
                {
                    return new RunSynchronousCommand()
                    {
                        Action = "add",
                        Description = GetInstallerDescription(objFile),
                        Order = index,
                        Path = BuildInstallerPathInUnattendXml(objFile, 0),
                        WillReboot = WillReboot.Never
                    };
                    
                }
                return null;
            }
            catch (Exception e)
            {
                Logger.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// index becomes Order and appIndex becomes the AuditInstaller index. Only the first .msi
        /// found anywhere under installDir is used.
        /// </summary>
        private RunSynchronousCommand getSARunSynchronousCommand(string installDir, uint index, uint appIndex)
        {
            if (!Directory.Exists(installDir))
            {
                Logger.Warn("OSRIAppInstallationWrapper getRunSynchronousCommand(string, unit, unit), " + installDir + " was not found.");
                return null;
            }

            try
            {
                // All files at any depth are listed and filtered by extension below. The warning
                // names SupportAssist.msi, but the filter accepts any .msi.
                var files = Directory.GetFiles(installDir, "*", SearchOption.AllDirectories);
                if (files == null || 0 == files.Length)
                {
                    Logger.Warn(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", "SupportAssist.msi", installDir));
                    return null;
                }

                // With no .msi the loop ends and null is returned after the caller's
                // post-increment has already used up appIndex. Unlike BuildOtherAppInstallerList,
                // an empty description is not filtered here.
                foreach (var file in files)
                {
                    FileInfo objFile = new FileInfo(file);
                    if (AuditInstallerConsts.APPS_INSTALLER_EXTENSION_SUFFIX_MSI == objFile.Extension.ToLower())
                    {
                        return new RunSynchronousCommand()
                        {
                            Action = "add",
                            Description = GetInstallerDescription(objFile),
                            Order = index,
                            Path = BuildInstallerPathInUnattendXml(objFile, appIndex),
                            WillReboot = WillReboot.Never
                        };
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Drive root written into every generated command path. Files staged under any drive are
        /// rebased onto it by replacing or removing their own root.
        /// </summary>
        private string m_mainOSDriveName;
    }
}
