/*
 * Binary size steps in bytes, each 1024 times the last, so ONE_GB is 1073741824.
 */
using System.Management;

namespace OSRIUtils 
{ 
	/// <summary>
	/// constant size
	/// </summary>
	public struct SizeValueConst
	{
		public const long ONE_KB = 1024;
		public const long ONE_MB = ONE_KB * 1024;
		public const long ONE_GB = ONE_MB *1024;
		public const long ONE_TB = ONE_GB * 1024;
	}
}
