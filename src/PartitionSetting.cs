/*
 * A partition label paired with its target size in bytes, set only at construction and looked up
 * by label in PartitionCalculatingSettingReader.
 */
namespace OSRIUtils

{
    public class PartitionSetting

    {

        private string m_partitionLabel;

        private long m_totalSize;



        public PartitionSetting(string argPartitionLabel, long argTotalSize)

        {

            m_partitionLabel = argPartitionLabel;

            m_totalSize = argTotalSize;

        }



        public string PartitionLabel

        {

            get

            {

                return m_partitionLabel;

            }

        }



        public long TotalSize

        {

            get

            {

                return m_totalSize;

            }

        }

    }

}
