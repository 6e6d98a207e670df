// The recovery OS host's part, as its screens do it: choose the target disk, check the USB key and
// restore from it, printing each progress tag and value. It runs on a copy of the sample machine
// (stubs/sample, or the folder given as the first argument) in a fresh scratch folder.
using System;
using System.Collections.Generic;
using System.IO;
using OSRIUtils;

namespace OSRIExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string sample = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("stubs", "sample"));
            string scratch = Path.Combine(Path.GetTempPath(), "osri-example-" + Guid.NewGuid().ToString("N"));
            CopyFolder(sample, scratch);
            Directory.SetCurrentDirectory(scratch);
            Console.WriteLine("Machine: " + scratch);

            int recommended;
            List<OSRIDiskItem> disks = OSRIDiskDetector.GetValidDisks(out recommended);
            Console.WriteLine("Target disks:");
            for (int i = 0; i < disks.Count; i++)
            {
                Console.WriteLine("  [{0}] disk {1}: {2}{3}", i, disks[i].Number, disks[i], i == recommended ? " (recommended)" : "");
            }
            if (recommended < 0 || recommended >= disks.Count)
            {
                Console.WriteLine("No target disk.");
                return 1;
            }
            OSRIDiskDetector.ChooseDisk((int)disks[recommended].Number);

            CloudOSRIWrapper.ProgressWithDescriptionCallback progress =
                (tag, value) => Console.WriteLine("  {0}: {1}", tag, value);
            CloudOSRIMsgTag errorTag = default(CloudOSRIMsgTag);
            CloudOSRIWrapper osri = CloudOSRIWrapper.Instance;
            bool result = osri.PreCloudOSRI(progress, ref errorTag);
            Console.WriteLine("PreCloudOSRI: " + result);
            result = result && osri.CheckUSBStick(progress, ref errorTag);
            Console.WriteLine("CheckUSBStick: " + result);
            result = result && osri.CloudOSRI(progress, ref errorTag);
            Console.WriteLine("CloudOSRI: " + result);
            Console.WriteLine("Result: {0}, error tag: {1}", result, errorTag);
            return result ? 0 : 1;
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }
    }
}
