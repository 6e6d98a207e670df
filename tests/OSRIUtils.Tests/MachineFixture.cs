using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// A simulated PC for one test: a fresh temp folder, made the current directory, holding machine.json
    /// (schema at the top of stubs/SimulatedMachine.cs) and the folder "X:\" of each lettered volume.
    /// Every change is written at once. Dispose restores the old current directory and removes the folder.
    ///
    ///   using (var pc = new MachineFixture("USB_SOS")
    ///       .Disk("256G SSD NVMe", "ESP esp FAT32 300M", "MSR msr - 16M", "OS basic NTFS 100G C")
    ///       .Disk("16G - USB MBR", "SOS - FAT32 2G F", "free 14G"))
    ///
    /// Disk spec: size, media (HDD, SSD, -), bus (SATA, NVMe, USB, SD), style (GPT when left out, MBR, RAW);
    /// disks are numbered 0, 1, ... in call order. Partition: label, type (esp, msr, basic, recovery; "-" on
    /// MBR), file system ("-" for none), size, letter (optional); "free SIZE" leaves a gap. Partitions are
    /// numbered 1, 2, ... and laid end to end from offset 0. Sizes: bytes or K, M, G, T (1024-based).
    /// </summary>
    public sealed class MachineFixture : IDisposable
    {
        private readonly string m_oldDirectory = Directory.GetCurrentDirectory();

        public MachineFixture(string bootMode = "USB_SOS")
        {
            Folder = Path.Combine(Path.GetTempPath(), "osri-machine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Json = new JObject
            {
                ["platformId"] = "0A1B", ["make"] = "Torritix", ["memoryMB"] = 8192,
                ["bootMode"] = bootMode, ["ramDisk"] = "", ["disks"] = new JArray(),
            };
            Save();
        }

        /// <summary>The machine's folder (the current directory).</summary>
        public string Folder { get; }

        /// <summary>The description as this fixture wrote it; change it and call Save.</summary>
        public JObject Json { get; }

        /// <summary>Sets a top-level field (make, platformId, memoryMB, bootMode, ramDisk, firmware).</summary>
        public MachineFixture Set(string field, object value)
        {
            Json[field] = JToken.FromObject(value);
            return Save();
        }

        public MachineFixture Disk(string spec, params string[] partitions)
        {
            string[] s = spec.Split(' ');
            var disks = (JArray)Json["disks"];
            var parts = new JArray();
            ulong offset = 0;
            foreach (string[] p in partitions.Select(p => p.Split(' ')))
            {
                ulong size = Bytes(p[0] == "free" ? p[1] : p[3]);
                if (p[0] != "free")
                {
                    parts.Add(new JObject
                    {
                        ["number"] = parts.Count + 1, ["offset"] = offset, ["size"] = size,
                        ["gptType"] = s.Length > 3 && s[3] != "GPT" ? "" : TypeGuid(p[1]),
                        ["label"] = p[0] == "-" ? "" : p[0], ["fileSystem"] = p[2] == "-" ? "" : p[2],
                        ["driveLetter"] = p.Length > 4 ? p[4] : "", ["isActive"] = false,
                    });
                }
                offset += size;
            }
            disks.Add(new JObject
            {
                ["number"] = disks.Count, ["model"] = "Disk " + disks.Count, ["serialNumber"] = "SN000" + disks.Count,
                ["size"] = Bytes(s[0]), ["mediaType"] = s[1] == "-" ? "Unknown" : s[1], ["busType"] = s[2],
                ["partitionStyle"] = s.Length > 3 ? s[3] : "GPT", ["partitions"] = parts,
            });
            return Save();
        }

        /// <summary>Writes Json to machine.json and makes the folders of its lettered volumes.</summary>
        public MachineFixture Save()
        {
            File.WriteAllText("machine.json", Json.ToString());
            foreach (JToken letter in Json.SelectTokens("disks[*].partitions[*].driveLetter").Where(l => (string)l != ""))
            {
                Directory.CreateDirectory(letter + ":\\");
            }
            return this;
        }

        /// <summary>machine.json as the stand-ins left it.</summary>
        public static JObject Read()
        {
            return JObject.Parse(File.ReadAllText("machine.json"));
        }

        /// <summary>The partition of that label on the disk, as machine.json now has it; null when none.</summary>
        public static JObject Part(int disk, string label)
        {
            return Read()["disks"][disk]["partitions"].Cast<JObject>().FirstOrDefault(p => (string)p["label"] == label);
        }

        /// <summary>Writes a file of that length (sparse, so sizes in GB cost nothing) and its folder.</summary>
        public static string Put(string path, long length = 1)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            using (FileStream file = File.Create(path))
            {
                file.SetLength(length);
            }
            return path;
        }

        /// <summary>
        /// Runs the test in a new AppDomain of this process: the library's static state (caches of the
        /// USB volume, partition collection, chosen disk) starts fresh there. The lambda must not capture
        /// locals. Assembly.GetEntryAssembly() is null there.
        /// </summary>
        public static void Fresh(CrossAppDomainDelegate test)
        {
            AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(new Runner { Test = test }.Run);
                if (domain.GetData("failure") is string failure)
                {
                    throw new Xunit.Sdk.XunitException(failure);
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Brings a failure back as text, since xunit's exceptions do not cross AppDomains.</summary>
        [Serializable]
        private class Runner
        {
            public CrossAppDomainDelegate Test;

            public void Run()
            {
                try
                {
                    Test();
                }
                catch (Exception e)
                {
                    AppDomain.CurrentDomain.SetData("failure", e.ToString());
                }
            }
        }

        public static ulong Bytes(string size)
        {
            int unit = "KMGT".IndexOf(char.ToUpperInvariant(size[size.Length - 1])) + 1;
            string number = unit > 0 ? size.Substring(0, size.Length - 1) : size;
            return (ulong)(double.Parse(number, CultureInfo.InvariantCulture) * Math.Pow(1024, unit));
        }

        private static string TypeGuid(string type)
        {
            switch (type)
            {
                case "esp": return "{C12A7328-F81F-11D2-BA4B-00A0C93EC93B}";
                case "msr": return "{E3C9E316-0B5C-4DB8-817D-F92DF00215AE}";
                case "basic": return "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}";
                case "recovery": return "{DE94BBA4-06D1-4D40-A16A-BFD50179D6AC}";
                default: return "";
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_oldDirectory);
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
                // A folder left in the temp directory does not change the test's result.
            }
        }
    }
}
