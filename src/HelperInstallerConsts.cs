namespace OSRIUtils
{
    /// <summary>
    /// Paths of the helper installer
    /// </summary>
    public struct HelperInstallerConsts
    {
        /// <summary>
        /// Relative path, so it is combined with a drive root.
        /// </summary>
        public const string HELPER_INSTALLER_USB_PATH = @"apps\bin\osri\HelperTool.msi";
    }
}
