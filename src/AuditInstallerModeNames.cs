/*
 * Holds audit installer mode codes as the numeric strings "0" to "3", so callers compare text, not
 * integers.
 */
namespace OSRIUtils
{
    /// <summary>
    /// Audit installer modes.
    /// </summary>
    public struct AuditInstallerModeNames
    {
        public const string INSTALLATION = "0"; //0
        public const string CLEAN_UP = "1";     //1
        public const string LOG_CSUP = "2";     //2
        public const string ADD_REGKEY = "3";   //3
    }
}
