// Stand-in for DISM and WIMGAPI (Microsoft.Dism, Microsoft.Wim) and the utilities that wrap them
// (DismUtils, WimgUtils). A .wim here is a zip archive whose image N is the entries under "N/".
using System;
using Microsoft.Dism;
using Microsoft.Wim;

namespace Microsoft.Dism
{
    public class DismSession
    {
        public string ImagePath { get; internal set; }
    }

    public class DismProgress
    {
        public int Current { get; internal set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);
}

namespace Microsoft.Wim
{
    public enum WimMessageType { Progress, Process, Error, Warning }

    public enum WimMessageResult { Success, Skip, Abort, Done }

    public class WimMessageProgress
    {
        public int PercentComplete { get; internal set; }
    }

    public delegate WimMessageResult WimMessageCallback(WimMessageType messageType, object message, object userData);
}

namespace utilities
{
    public class DismUtils
    {
        public static DismUtils Instance { get; } = new DismUtils();

        public bool ApplyProductKey(string image, string key) { throw new NotImplementedException(); }
        public DismSession OpenSessionForWimImage(string image) { throw new NotImplementedException(); }
        public bool AddDriver(DismSession session, string folder, bool forceUnsigned, bool recurse) { throw new NotImplementedException(); }
        public void CloseSessionForWimImage(DismSession session) { throw new NotImplementedException(); }
        public bool MountImage(string wim, string dir, bool readOnly = false, int index = 1, DismProgressCallback callback = null) { throw new NotImplementedException(); }
        public bool UnmountImage(string dir, bool commit, DismProgressCallback callback = null) { throw new NotImplementedException(); }
    }

    public static class WimgUtils
    {
        public static bool ApplyImage(string image, string targetDir, WimMessageCallback callback, int index) { throw new NotImplementedException(); }
    }
}
