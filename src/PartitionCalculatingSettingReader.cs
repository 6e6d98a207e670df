/*
 * Holds the target size for each known partition label and looks sizes up by label. The list
 * starts with fixed defaults for four labels. When built from a disk's partitions, an existing
 * Image partition larger than 10 GiB replaces the Image default with its actual size.
 * MatchPartitionSize returns the first entry whose label matches case-insensitively.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using utilities;

using diskmgmt;



namespace OSRIUtils

{
    public class PartitionCalculatingSettingReader : Singleton<PartitionCalculatingSettingReader>

    {

        private List<PartitionSetting> m_partitionSettings;



        public PartitionCalculatingSettingReader()

        {

            m_partitionSettings = new List<PartitionSetting>();

            

            // Sizes are in bytes. For example, 0x1F400000 is 524,288,000 bytes, which is 500 MiB.
            PartitionSetting espSetting = new PartitionSetting("ESP", 0x1F400000);//500M

            PartitionSetting recoverySetting = new PartitionSetting("WINRETOOLS", 0x1CB00000);//459M



            PartitionSetting factoryResetSetting = new PartitionSetting("Image", 0x300000000);//12G

            PartitionSetting torritixSetting = new PartitionSetting("DELLSUPPORT", 0x44400000);//1.07G



            m_partitionSettings.Add(espSetting);

            m_partitionSettings.Add(recoverySetting);

            m_partitionSettings.Add(factoryResetSetting);

            m_partitionSettings.Add(torritixSetting);

        }



        /// <summary>
        /// Chains to the default constructor first, so the defaults are always present. Example: an
        /// Image partition of 16 GiB replaces the 12 GiB default, and one of 11 GiB, still over the
        /// mark, replaces it with 11 GiB. One of 8 GiB leaves the 12 GiB default in place.
        /// </summary>
        public PartitionCalculatingSettingReader(OSRIPartitionCollection diskPartitions = null):this()

        {

            //If there is factory reset partition founded, we will use the actual small image partition's setting as a reference data 

            //If no, we will keep the default setting

            if (diskPartitions!=null&& diskPartitions.ContainsPartition("Image"))

            {

                Partition imagePartition = diskPartitions["Image"];

                

                //if the factory reset size is larger than 10GB, we will use the larger one for the future calculating.

                if (imagePartition.Size> 10737418240)//10GB

               {

                    if (m_partitionSettings == null)

                    {

                        m_partitionSettings = new List<PartitionSetting>();

                    }



                    var imgPartSetting = m_partitionSettings.FirstOrDefault(setting => setting.PartitionLabel == "Image");



                    if (imgPartSetting!=null)

                    {

                        // Removing and then adding moves the Image entry to the end of the list.
                        // Lookup is by label, so the order does not change results.
                        m_partitionSettings.Remove(imgPartSetting);

                    }



                    m_partitionSettings.Add(new PartitionSetting("Image", imagePartition.Size));



                    LogWrapper.Logger.Info(string.Format("The size of the image partition setting has been replaced with actual image partition size: {0} which is larger than 10GB!", imagePartition.Size));

               }

                else

                {

                    LogWrapper.Logger.Info(string.Format("The size of the actual image partition size is : {0} which is less than 10GB. We will keep the image size to 10GB in the setting.", imagePartition.Size));

                }

            }

            else

            {

                LogWrapper.Logger.Info("No image partition found on the disk. We will keep the image size to 10GB in the setting.");

            }

        }



        /// <summary>
        /// An empty label returns false at once. A null label passes that check and makes ToUpper
        /// throw.
        /// </summary>
        public bool MatchPartitionSize(string argLabel, out long targetSizeInByte)

        {

            targetSizeInByte = 0;



            if(argLabel == string.Empty)

            {

                return false;

            }



            bool returnValue = false;



            for(int i = 0; i < m_partitionSettings.Count; i++)

            {

                // ToUpper uses the current culture, so 'esp' matches 'ESP'.
                if(m_partitionSettings[i].PartitionLabel.ToUpper() == argLabel.ToUpper())

                {

                    targetSizeInByte = m_partitionSettings[i].TotalSize;

                    returnValue = true;

                    break;

                }

            }

            return returnValue;

        }

    }

}
