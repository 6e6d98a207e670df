/*
 * Gives each size unit two uppercase spellings, a short letter and a longer form, such as K and KB
 * or B and BYTE, up to T and TB.
 */
using System.Management;

namespace OSRIUtils {
	/// <summary>
	/// unit of size
	/// </summary>
	public struct SizeUnitConst
	{
		public const string SIZE_BYTE1 = @"B";
		public const string SIZE_BYTE2 = @"BYTE";
		public const string SIZE_KB1 = @"K";
		public const string SIZE_KB2 = @"KB";
		public const string SIZE_MB1 = @"M";
		public const string SIZE_MB2 = @"MB";
		public const string SIZE_GB1 = @"G";
		public const string SIZE_GB2 = @"GB";
		public const string SIZE_TB1 = @"T";
		public const string SIZE_TB2 = @"TB";
	};
}
