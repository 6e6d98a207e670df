using System;
using System.IO;

namespace OSRIUtils.Tests
{
    /// <summary>Gives each test a fresh, empty temp folder, removed after the test.</summary>
    public abstract class TempFolderTestBase : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "osri-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
