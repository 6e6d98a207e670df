/*
 * Describes downloadable content: a DownloadGroup carries a group type, identifier, title and
 * release date plus a list of DownloadSourceFile entries, each with a URL, size, path, Sha256
 * string and status flags. Files compare equal by URL, path, Sha256 and size, which lets
 * hash-based collections treat them as duplicates.
 */
using System;
using System.Collections.Generic;

namespace OSRIUtils
{
    public class DownloadSourceFile
    {
        public String Url { get; set; }

        public String Size { get; set; }

        public String Path { get; set; }

        public String Sha256 { get; set; }

        public Boolean IsDownloaded { get; set; }

        public Boolean IsIgnore { get; set; }
        public DownloadGroupType GroupType { get; set; }

        /// <summary>
        /// Equality ignores IsDownloaded, IsIgnore and GroupType, and every string comparison is
        /// case-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            var that = obj as DownloadSourceFile;
            if (that != null)
            {
                return (String.Equals(Url, that.Url) && String.Equals(Path, that.Path) && String.Equals(Sha256, that.Sha256) && String.Equals(Size, that.Size));
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Size is left out, and a blank Sha256 contributes -1; lowercasing still gives equal
            // hashes to objects that Equals accepts.
            return Url.GetHashCode() ^ Path.GetHashCode() ^ ((!String.IsNullOrWhiteSpace(Sha256)) ? Sha256.ToLower().GetHashCode() : -1);
        }
    }

    public class DownloadGroup
    {
        /// <summary>
        /// wim, compose, driver, oem app, factory app
        /// </summary>
        public DownloadGroupType DownloadGroupType { get; set; }

        /// <summary>
        /// The detailed list of files need to be downloaded
        /// </summary>
        public List<DownloadSourceFile> FileList { get; set; }

        public String SwbId { get; set; }

        public String Title { get; set; }

        public String ReleaseDate { get; set; }
    }
}
