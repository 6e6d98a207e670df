/*
 * Checks the equality contract of DownloadSourceFile. Two files are equal exactly when Url, Path,
 * Sha256 and Size match, with letter case counted, while the download flags and the group type
 * play no part. Hash codes follow equality, so a HashSet drops duplicates.
 */
using System.Collections.Generic;
using Xunit;

namespace OSRIUtils.Tests
{
    public class DownloadSourceFileTests
    {
        /// <summary>
        /// The defaults give one reference file, and each test overrides a single argument, so any
        /// difference comes from that field alone.
        /// </summary>
        private static DownloadSourceFile File(string url = "http://host/os.wim", string path = "os.wim", string sha = "AB12", string size = "10")
        {
            return new DownloadSourceFile { Url = url, Path = path, Sha256 = sha, Size = size };
        }

        [Fact]
        public void SameFileIsEqualWhateverItsDownloadState()
        {
            DownloadSourceFile other = File();
            other.IsDownloaded = true;
            other.IsIgnore = true;
            other.GroupType = DownloadGroupType.drivers;

            Assert.True(File().Equals(other));
            Assert.Equal(File().GetHashCode(), other.GetHashCode());
        }

        /// <summary>
        /// Each row changes one key field, either only in letter case or by one character, which
        /// shows the comparison is case-sensitive and covers all four fields.
        /// </summary>
        [Theory]
        [InlineData("http://host/OS.wim", "os.wim", "AB12", "10")]
        [InlineData("http://host/os.wim", "drivers/os.wim", "AB12", "10")]
        [InlineData("http://host/os.wim", "os.wim", "ab12", "10")]
        [InlineData("http://host/os.wim", "os.wim", "AB12", "11")]
        public void AnyKeyFieldDifferingMakesFilesDiffer(string url, string path, string sha, string size)
        {
            Assert.False(File().Equals(File(url, path, sha, size)));
        }

        [Fact]
        public void NullAndOtherTypesAreNotEqual()
        {
            Assert.False(File().Equals(null));
            // The subclass instance has identical field values and is still not equal, so equality
            // also requires the exact runtime type.
            Assert.False(File().Equals(new DerivedFile { Url = "http://host/os.wim", Path = "os.wim", Sha256 = "AB12", Size = "10" }));
        }

        [Fact]
        public void FilesWithoutShaHashAndDeduplicate()
        {
            // The two null-Sha256 files collapse into one entry and the " " file stays separate,
            // giving 2. A null hash is handled without throwing, and whitespace is not treated as
            // null.
            var set = new HashSet<DownloadSourceFile> { File(sha: null), File(sha: null), File(sha: " ") };
            Assert.Equal(2, set.Count);
        }

        private class DerivedFile : DownloadSourceFile
        {
        }
    }
}
