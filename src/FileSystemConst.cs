/*
 * Names file systems as uppercase string constants, so matching against them needs uppercase input
 * or a case-insensitive compare.
 */
using System.Management;

namespace OSRIUtils {
	/// <summary>
	/// File System's Name
	/// </summary>
	public struct FileSystemConst
	{
        public const string NTFS = "NTFS";
        public const string EX_FAT = "EXFAT";
        public const string FAT = "FAT";
        public const string FAT32 = "FAT32";
        public const string RAW = "RAW";
        public const string REFS = "REFS";
	};
}
