// Stand-in for the unattend.xml library (UnattendUtils): the RunSynchronous list types, the
// International-Core component, XDocOperation that writes them into unattend.xml, and the check
// of a custom launcher program.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UnattendUtils
{
    public enum WillReboot { Never, Always, OnRequest }

    public class RunSynchronousCommand
    {
        public string Action { get; set; }
        public string Description { get; set; }
        public uint Order { get; set; }
        public string Path { get; set; }
        public WillReboot WillReboot { get; set; }
    }

    public class RunSynchronous
    {
        public List<RunSynchronousCommand> RunSynchronousCommands { get; set; }
    }

    public class XDocOperation<T> : IDisposable
    {
        private readonly string m_path;

        public XDocOperation(string path) { m_path = path; }
        public bool IsExist() { throw new NotImplementedException(); }
        public void Init() { throw new NotImplementedException(); }
        public bool Update(string xpath, bool replace, T value) { throw new NotImplementedException(); }
        public bool Create(string xpath, T value) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public static class CustomLauncher
    {
        public static bool IsCustomApplicationValid(string path) { throw new NotImplementedException(); }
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
