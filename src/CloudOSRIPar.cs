namespace OSRIUtils
{
    /// <summary>
    ///  Represents a set of regulated drive number
    /// </summary>
    public struct CloudOSRIPar
    {
        #region PE part

        /// <summary>
        /// USB Boot part
        /// </summary>
        public string csUSBBootDrive;
        /// <summary>
        /// USB Data part
        /// </summary>
        public string csUSBDrive;

        /// <summary>
        /// Image part: OS images
        /// </summary>
        public string csImageDrive;
        /// <summary>
        /// Image file: wim/sda files
        /// </summary>
        public string csImageFile;
        /// <summary>
        /// Index of the image to use within csImageFile.
        /// </summary>
        public int csImageIndex;

        /// <summary>
        /// OS partition root. Builder code appends to it directly, so it is expected to end with a
        /// backslash, as in "C:\".
        /// </summary>
        public string csOsPartition;
        /// <summary>
        /// Template EFI partition
        /// </summary>
        public string csEspPartition;

        /// <summary>
        /// WinRE partition
        /// </summary>
        public string csWinrePartition;
        /// <summary>
        /// SOS partition letter, DS xxx:\
        /// </summary>
        public string csDsPartition;

        #endregion
    }
}
