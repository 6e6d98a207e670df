// Stand-in for the unattend.xml library (UnattendUtils): the RunSynchronous list types, the
// International-Core component, XDocOperation that writes them into unattend.xml, and the check
// of a custom launcher program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace UnattendUtils
{
    public enum WillReboot { Never, Always, OnRequest }

    internal static class UnattendNamespaces
    {
        public const string Unattend = "urn:schemas-microsoft-com:unattend";
        public const string Wcm = "http://schemas.microsoft.com/WMIConfig/2002/State";
    }

    public class RunSynchronousCommand
    {
        [XmlAttribute("action", Namespace = UnattendNamespaces.Wcm)]
        public string Action { get; set; }
        public string Description { get; set; }
        public uint Order { get; set; }
        public string Path { get; set; }
        public WillReboot WillReboot { get; set; }
    }

    public class RunSynchronous
    {
        [XmlElement("RunSynchronousCommand")]
        public List<RunSynchronousCommand> RunSynchronousCommands { get; set; }
    }

    /// <summary>
    /// Writes T into unattend.xml at the element an xpath of the form
    /// "//settings[@pass='x']/component[@name='y']/Child" names; missing elements on the way are
    /// created with the attributes of their predicates. T's serialized child elements become
    /// children of that element; with replace, existing children of the same names go first.
    /// </summary>
    public class XDocOperation<T> : IDisposable
    {
        private readonly string m_path;
        private XDocument m_doc;

        public XDocOperation(string path) { m_path = path; }

        public bool IsExist() { return File.Exists(m_path); }

        public void Init()
        {
            // Over a stream: XDocument.Load(path) takes an "E:\..." name for a URI and opens another file under Mono.
            using (FileStream file = File.OpenRead(m_path))
            {
                m_doc = XDocument.Load(file);
            }
        }

        public bool Update(string xpath, bool replace, T value)
        {
            return Write(m_doc, xpath, replace, value);
        }

        /// <summary>Writes a new unattend.xml holding only the path and T.</summary>
        public bool Create(string xpath, T value)
        {
            XNamespace ns = UnattendNamespaces.Unattend;
            return Write(new XDocument(new XElement(ns + "unattend")), xpath, true, value);
        }

        private bool Write(XDocument doc, string xpath, bool replace, T value)
        {
            XNamespace ns = doc.Root.Name.Namespace;
            XElement target = null;
            foreach (Match step in Regex.Matches(xpath, @"(/+)([\w-]+)((?:\[@[\w-]+='[^']*'\])*)"))
            {
                var attrs = Regex.Matches(step.Groups[3].Value, @"@([\w-]+)='([^']*)'").Cast<Match>()
                    .Select(m => new XAttribute(m.Groups[1].Value, m.Groups[2].Value)).ToList();
                var candidates = target == null && step.Groups[1].Value == "//"
                    ? doc.Root.Descendants(ns + step.Groups[2].Value) : (target ?? doc.Root).Elements(ns + step.Groups[2].Value);
                XElement next = candidates.FirstOrDefault(e => attrs.All(a => (string)e.Attribute(a.Name) == a.Value));
                if (next == null)
                {
                    next = new XElement(ns + step.Groups[2].Value, attrs);
                    (target ?? doc.Root).Add(next);
                }
                target = next;
            }

            var names = new XmlSerializerNamespaces();
            names.Add("", ns.NamespaceName);
            names.Add("wcm", UnattendNamespaces.Wcm);
            var serialized = new XDocument();
            using (var writer = serialized.CreateWriter())
            {
                new XmlSerializer(typeof(T), ns.NamespaceName).Serialize(writer, value, names);
            }
            if (replace)
            {
                var written = serialized.Root.Elements().Select(e => e.Name).ToList();
                target.Elements().Where(e => written.Contains(e.Name)).Remove();
            }
            if (target.GetPrefixOfNamespace(UnattendNamespaces.Wcm) == null)
            {
                target.SetAttributeValue(XNamespace.Xmlns + "wcm", UnattendNamespaces.Wcm);
            }
            target.Add(serialized.Root.Elements());
            doc.Save(m_path);
            return true;
        }

        public void Dispose() { }
    }

    public static class CustomLauncher
    {
        /// <summary>True for an existing Windows executable image: "MZ", then "PE\0\0" at e_lfanew.</summary>
        public static bool IsCustomApplicationValid(string path)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadUInt16() != 0x5A4D)
                    {
                        return false;
                    }
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32();
                    return reader.ReadUInt32() == 0x00004550;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace UnattendUtils.Components
{
    public class InternationalCoreComponent
    {
        public string SystemLocale { get; set; }
        public string UILanguage { get; set; }
        public string UserLocale { get; set; }
    }
}
