/*
 * Shared download limits: a timeout count, retry count and retry interval.
 */
namespace OSRIUtils
{
    public class DownloadConstants
    {
        public const int TimeOutCount = 60;
        public const int ReTryMaxCount = 3;
        public const int ReTryInternal = 1000;
    }
}
