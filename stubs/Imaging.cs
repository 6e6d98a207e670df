// Stand-in for DISM and WIMGAPI (Microsoft.Dism, Microsoft.Wim) and the utilities that wrap them
// (DismUtils, WimgUtils). A .wim here is a zip archive whose image N is the entries under "N/";
// a split image is name.swm, name2.swm, ... whose parts together hold the entries. Apply and mount
// extract an image; unmount with commit writes the mount folder back into the archive. An offline
// image's drivers go to its Windows\System32\DriverStore\FileRepository (a folder per .inf) and its
// product key to its Windows\System32\config\ProductKey, paths built as the library builds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Dism;
using Microsoft.Wim;

namespace Microsoft.Dism
{
    /// <summary>A servicing session on an offline image: the image's root folder.</summary>
    public class DismSession
    {
        public string ImagePath { get; internal set; }
    }

    /// <summary>Progress of a DISM operation; Current is the percent done.</summary>
    public class DismProgress
    {
        public int Current { get; internal set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);
}

namespace Microsoft.Wim
{
    public enum WimMessageType { Progress }

    public enum WimMessageResult { Success, Abort }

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

        // Mount folder (full path) -> the archive, image index and read-only flag mounted there.
        private readonly Dictionary<string, Tuple<string, int, bool>> m_mounts = new Dictionary<string, Tuple<string, int, bool>>();

        /// <summary>Sets the offline image's product key: five groups of five letters or digits.</summary>
        public bool ApplyProductKey(string image, string key)
        {
            if (!Directory.Exists(image) || key == null || !Regex.IsMatch(key, @"^[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){4}$"))
            {
                LogWrapper.Logger.Error("ApplyProductKey: no image at " + image + " or not a product key");
                return false;
            }
            File.WriteAllText(Path.Combine(image, @"Windows\System32\config\ProductKey"), key.ToUpperInvariant());
            return true;
        }

        /// <summary>Opens the offline image whose root is the folder image; null when there is none.</summary>
        public DismSession OpenSessionForWimImage(string image)
        {
            return Directory.Exists(image) ? new DismSession { ImagePath = image } : null;
        }

        /// <summary>Adds each folder holding an .inf (under folder when recurse) to the image's driver store;
        /// false when none is found. Signatures cannot be checked here, so forceUnsigned changes nothing.</summary>
        public bool AddDriver(DismSession session, string folder, bool forceUnsigned, bool recurse)
        {
            if (session == null || !Directory.Exists(folder))
            {
                return false;
            }
            string store = Path.Combine(session.ImagePath, @"Windows\System32\DriverStore\FileRepository");
            string[] infs = Directory.GetFiles(folder, "*.inf", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            foreach (string inf in infs)
            {
                if (!FileUtils.CopyDirectory(Path.GetDirectoryName(inf), Path.Combine(store, Path.GetFileName(inf))))
                {
                    return false;
                }
            }
            return infs.Length > 0;
        }

        public void CloseSessionForWimImage(DismSession session)
        {
            // Drivers and keys are written as they are added: nothing is left to save.
        }

        /// <summary>Extracts image index of wim into the existing folder dir and remembers the mount.</summary>
        public bool MountImage(string wim, string dir, bool readOnly = false, int index = 1, DismProgressCallback callback = null)
        {
            if (!WimArchive.Extract(wim, index, dir, percent => { callback?.Invoke(new DismProgress { Current = percent }); return true; }))
            {
                return false;
            }
            m_mounts[Path.GetFullPath(dir)] = Tuple.Create(wim, index, readOnly);
            return true;
        }

        /// <summary>Writes a read-write mount back into its archive when commit is set, then empties the folder.</summary>
        public bool UnmountImage(string dir, bool commit, DismProgressCallback callback = null)
        {
            string key = Path.GetFullPath(dir);
            Tuple<string, int, bool> mount;
            if (!m_mounts.TryGetValue(key, out mount))
            {
                LogWrapper.Logger.Error("UnmountImage: nothing is mounted at " + dir);
                return false;
            }
            if (commit && !mount.Item3)
            {
                WimArchive.Commit(mount.Item1, mount.Item2, key);
            }
            callback?.Invoke(new DismProgress { Current = 50 });
            foreach (string sub in Directory.GetDirectories(key))
            {
                Directory.Delete(sub, true);
            }
            foreach (string file in Directory.GetFiles(key))
            {
                File.Delete(file);
            }
            m_mounts.Remove(key);
            callback?.Invoke(new DismProgress { Current = 100 });
            return true;
        }
    }

    public static class WimgUtils
    {
        /// <summary>Applies image index of a .wim, or of a split image named by its first .swm part, to
        /// the existing folder targetDir, reporting Progress; an Abort answer stops it with false.</summary>
        public static bool ApplyImage(string image, string targetDir, WimMessageCallback callback, int index)
        {
            return WimArchive.Extract(image, index, targetDir, percent =>
                callback == null || callback(WimMessageType.Progress, new WimMessageProgress { PercentComplete = percent }, null) != WimMessageResult.Abort);
        }
    }

    internal static class WimArchive
    {
        /// <summary>The archive and, for a first .swm part, its follow-on parts name2.swm, name3.swm, ...</summary>
        private static IEnumerable<string> Parts(string image)
        {
            yield return image;
            if (string.Equals(Path.GetExtension(image), ".swm", StringComparison.OrdinalIgnoreCase))
            {
                Regex next = new Regex("^" + Regex.Escape(Path.GetFileNameWithoutExtension(image)) + @"(\d+)\.swm$", RegexOptions.IgnoreCase);
                foreach (string part in Directory.GetFiles(Path.GetDirectoryName(image))
                    .Where(f => next.IsMatch(Path.GetFileName(f)))
                    .OrderBy(f => int.Parse(next.Match(Path.GetFileName(f)).Groups[1].Value)))
                {
                    yield return part;
                }
            }
        }

        /// <summary>Extracts the entries under "index/"; false when the archive, the folder or the image is missing.</summary>
        internal static bool Extract(string image, int index, string targetDir, Func<int, bool> progress)
        {
            if (!File.Exists(image) || !Directory.Exists(targetDir))
            {
                LogWrapper.Logger.Error("No image " + image + " or no folder " + targetDir);
                return false;
            }
            string prefix = index + "/";
            List<ZipArchive> archives = Parts(image).Select(ZipFile.OpenRead).ToList();
            try
            {
                List<ZipArchiveEntry> entries = archives.SelectMany(a => a.Entries)
                    .Where(e => e.FullName.StartsWith(prefix) && e.FullName.Length > prefix.Length).ToList();
                if (entries.Count == 0)
                {
                    LogWrapper.Logger.Error("No image " + index + " in " + image);
                    return false;
                }
                for (int i = 0; i < entries.Count; i++)
                {
                    string target = Path.Combine(targetDir, entries[i].FullName.Substring(prefix.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!entries[i].FullName.EndsWith("/"))
                    {
                        entries[i].ExtractToFile(target, true);
                    }
                    if (!progress((i + 1) * 100 / entries.Count))
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                archives.ForEach(a => a.Dispose());
            }
        }

        /// <summary>Replaces image index of the archive with the files under folder.</summary>
        internal static void Commit(string image, int index, string folder)
        {
            string prefix = index + "/";
            using (ZipArchive archive = ZipFile.Open(image, ZipArchiveMode.Update))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.FullName.StartsWith(prefix)).ToList())
                {
                    entry.Delete();
                }
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    archive.CreateEntryFromFile(file, prefix + file.Substring(folder.Length + 1));
                }
            }
        }
    }
}
