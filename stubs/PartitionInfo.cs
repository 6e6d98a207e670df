// Stand-in for the partition information part of the shared WinRE library
// (TorritixExcaliburShareWinRE): the recovery OS's source drive, partition kinds by label and the
// download place of a network boot, over the simulated machine (machine.json).
using System;

namespace TorritixExcaliburShareWinRE
{
    public static class PartitionInfoMng
    {
        public static string GetSourceDrive()
        {
            throw new NotImplementedException();
        }

        public static PartitionType GetPartitionType(string label)
        {
            throw new NotImplementedException();
        }
    }

    public static class ProgramsInfo
    {
        /// <summary>Where the firmware's network boot put the downloaded files: the RAM disk's root.</summary>
        public static string CloudSOSDefaultDownloadPath
        {
            get { throw new NotImplementedException(); }
        }
    }
}
