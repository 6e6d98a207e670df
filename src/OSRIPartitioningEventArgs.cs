using System;







namespace OSRIUtils

{
    /// <summary>
    /// Progress payload for the partitioning steps. Percentage is fixed per status, except while
    /// schemas are being created, where it is spread over the 27 to 100 range.
    /// </summary>
    public class OSRIPartitioningEventArgs : EventArgs

    {

        private OSRIPartitioningStatus m_status;

        private int m_percentage;



        public OSRIPartitioningEventArgs(OSRIPartitioningStatus argStatus)

        {

            m_status = argStatus;

            // Each status maps to a fixed starting percentage. These values are not in step order:
            // Praparing 7, Downloading 12, Translating 17, Deleting 22, Creating 27. Any other
            // status reports 0.
            switch (m_status)

            {

                case OSRIPartitioningStatus.Downloading:

                    m_percentage = 12;

                    break;

                case OSRIPartitioningStatus.Deleting:

                    m_percentage = 22;

                    break;

                case OSRIPartitioningStatus.Praparing:

                    m_percentage = 7;

                    break;

                case OSRIPartitioningStatus.Creating:

                    m_percentage = 27;

                    break;

                case OSRIPartitioningStatus.Translating:

                    m_percentage = 17;

                    break;

                default:

                    m_percentage = 0;

                    break;

            }

        }



        /// <summary>
        /// Progress for schema argIndexOfSchema out of argCountOfSchema. Example: index 2 of 4
        /// gives 27 + (int)(73 * 0.5) = 63, and index 4 of 4 gives 100.
        /// </summary>
        public OSRIPartitioningEventArgs(int argIndexOfSchema, int argCountOfSchema)

        {

            m_status = OSRIPartitioningStatus.Creating;

            // A count of 0 makes the float division give Infinity or NaN, and the int cast of that
            // result is not a meaningful percentage.
            float localPercentage = 73f * (float)argIndexOfSchema / (float)argCountOfSchema;

            m_percentage = 27 + (int)localPercentage;

        }



        public OSRIPartitioningStatus Status

        {

            get

            {

                return m_status;

            }

        }



        public int Percentage

        {

            get

            {

                return m_percentage;

            }

        }

    }



}
