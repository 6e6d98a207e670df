/*
 * Holds the shared names, relative paths, command-line templates and lookup tables used by the
 * audit installer code. The paths carry no drive or leading separator, so they are relative and
 * must be combined with a base directory. The two dictionaries at the end are built once, during
 * type initialization, from the static readonly names above them. One maps app type keys to an
 * installer file and its folder. The other maps installer base names to display titles.
 */
using System;
using System.Collections.Generic;
using TorritixExcaliburShare;

using TorritixExcaliburShare.ErrorCode;

namespace OSRIUtils
{
    public struct AuditInstallerConsts
    {
        public const string INSTALLER_DIR = @"torritix\apps";
        public const string DRIVERS_DIR = @"torritix\drivers";
        public const string INSTALLER_DOWNLOAD_DIR = @"osri\manifest";
        public const string AUDIT_INSTALLER_PATH = @"osri\AuditInstaller.zip";
        public const string AUDIT_INSTALLER_SUB_FOLDER = @"torritix\audit\AuditInstaller";

        public const string INSTALLATION_LOG_PATH = @"torritix\apps\logs";

        public const string MSIEXEC_NAME = @"msiexec.exe";
        /// <summary>
        /// This is a format template for msiexec, where {0} is the .msi path and {1} the log file.
        /// /i installs, /QN runs with no user interface, and /Le logs only error messages. The MSP
        /// variant below uses /p to apply a patch instead.
        /// </summary>
        public const string MSIEXEC_PARAMETERS = @"/i {0} /QN /Le {1}";
        public const string MSPEXEC_PARAMETERS = @"/p {0} /QN /Le {1}";

        public const string EXE_PARAMETERS = @"/quiet /s /norestart";
        public const string AUDIT_INSTALLER_PROCESS_NAME = @"AuditInstaller.exe";		
        /// <summary>
        /// Each suffix includes the leading dot, the same form that Path.GetExtension returns.
        /// </summary>
        public const string APPS_INSTALLER_EXTENSION_SUFFIX_MSI = @".msi";
        public const string APPS_INSTALLER_EXTENSION_SUFFIX_EXE = @".exe";
        public const string APPS_INSTALLER_EXTENSION_SUFFIX_ZIP = @".zip";
        public const string APPS_INSTALLER_EXTENSION_SUFFIX_MSP = @".msp";

        public const string UNATTEND_XML_PATH = @"Windows\panther\Unattend.xml";

        public const string RUN_SYNCHRONOUS_XPATH = @"//settings[@pass='auditUser']/component[@name='Microsoft-Windows-Deployment']/RunSynchronous";

        public const string RUN_OOBE_SETTING_INTERNATIONAL_CORE_XPATH = @"//settings[@pass='oobeSystem']/component[@name='Microsoft-Windows-International-Core']";

        public const string FIRST_APP_DIR = @"Windows\panther\audit_control";
        public const string FIRST_APP_NAME = @"LaunchAudit.exe";
        public const string FIRST_INNER_APP_NAME = @"CustomAudit.exe";

        public const string AFTERIMAGE_APP_NAME = @"AfterImage.exe";

        /// <summary>
        /// Unlike EXE_PARAMETERS, this starts with a space, so it can be appended straight after an
        /// existing path or argument string. DUP_EXE_INSTALLER_PARAM follows the same rule.
        /// </summary>
        public const string EXE_INSTALLER_PARAM = " /quiet /s /norestart /install";

        public const string INSTALLER_APPS_PATH_UDISK = @"osri\apps";	//path in udisk apps
        public const string INSTALLER_DRIVER_PATH_UDISK = @"osri\drivers";	//path in udisk driver

        //dup tool path and sa path constants
        public const string DUP_INSTALLER_DIR = @"torritix\apps\dup";
        public const string SA_INSTALLER_DIR = @"torritix\apps\sa";
        public const string APPX_INSTALLER_DIR = @"torritix\apps\appx";

        public const string DUP_EXE_INSTALLER_PARAM = " /factoryinstall /s";

        //App description
        public const int MAX_APP_TITLE_LENGTH = 75;
        public const string ELLIPSIS = @"...";

        //Excalibur apps
        public static readonly string MAIN_OS_AGENT_INSTALLER_NAME = "TorritixSupportAssistRemediationServiceInstaller";
        public static readonly string MAIN_OS_PLUGIN_INSTALLER_NAME = "TorritixUpdateSupportAssistPlugin";
        public static readonly string HELPER_INSTALLER_NAME = "HelperTool";
        /// <summary>
        /// The LNAME fields are the installer file names with extension, while the plain names
        /// above are the same names without it.
        /// </summary>
        public static readonly string MAIN_OS_AGENT_INSTALLER_LNAME = "TorritixSupportAssistRemediationServiceInstaller.exe";
        public static readonly string MAIN_OS_PLUGIN_INSTALLER_LNAME = "TorritixUpdateSupportAssistPlugin.exe";
        public static readonly string HELPER_INSTALLER_LNAME = "HelperTool.msi";
        public static readonly string WINRE_UTILITY_LNAME = "winre_util.zip";

        public static readonly string MAINOS_APPS_INSTALLER_DIR = @"apps\bin\osri\mainos";
        public static readonly string HELPER_INSTALLER_DIR = @"apps\bin\osri";
        public static readonly string WINRE_UTILITY_DIR = @"apps\bin\osri\winre";

        /// <summary>
        /// Pairs an installer file name with the relative folder holding it. Because this is a
        /// struct, reading it from a dictionary yields a copy, so changing fields on the result
        /// leaves the stored entry unchanged.
        /// </summary>
        public struct AppInfo
        {
            public string Name;
            public string RelativePath;

            public AppInfo(string name, string relativePath)
            {
                this.Name = name;
                this.RelativePath = relativePath;
            }
        }

        /// <summary>
        /// Keys come from ExcaliburAppType and compare case-insensitively. For example, the Agent
        /// entry resolves to the agent .exe under apps\bin\osri\mainos. A duplicate key here would
        /// throw during type initialization.
        /// </summary>
        public static Dictionary<string, AppInfo> ExcludedExcaliburAppDict = new Dictionary<string, AppInfo>(StringComparer.OrdinalIgnoreCase)
                {
                    {ExcaliburAppType.Agent, new AppInfo(AuditInstallerConsts.MAIN_OS_AGENT_INSTALLER_LNAME, AuditInstallerConsts.MAINOS_APPS_INSTALLER_DIR) },
                    {ExcaliburAppType.Plugin, new AppInfo(AuditInstallerConsts.MAIN_OS_PLUGIN_INSTALLER_LNAME, AuditInstallerConsts.MAINOS_APPS_INSTALLER_DIR) },
                    {ExcaliburAppType.Helper, new AppInfo(AuditInstallerConsts.HELPER_INSTALLER_LNAME, AuditInstallerConsts.HELPER_INSTALLER_DIR) },
                    {ExcaliburAppType.WinreUtility, new AppInfo(AuditInstallerConsts.WINRE_UTILITY_LNAME, AuditInstallerConsts.WINRE_UTILITY_DIR) }
                };

        /// <summary>
        /// Maps an installer base name, without extension, to its display title. Lookup ignores
        /// case, so "helpertool" finds the HelperTool entry.
        /// </summary>
        public static Dictionary<string, string> APPS_INSTALLER_Description_Dicts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"AfterImage", "Torritix Image Customization"},
            {MAIN_OS_AGENT_INSTALLER_NAME, MainOSContents.WinServiceAppName},
            {MAIN_OS_PLUGIN_INSTALLER_NAME, MainOSContents.SAUpdatePluginName},
            {HELPER_INSTALLER_NAME, "SupportAssist Recovery Assistant"}
        };
    }
}
