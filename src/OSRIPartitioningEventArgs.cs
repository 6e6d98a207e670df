/*
 * Carries a partitioning stage and a progress percentage to event handlers. One constructor takes
 * a stage and looks up that stage's fixed starting percentage. The other is for the
 * schema-creation stage and adds a share in proportion to how many schemas are done. Both values
 * are read-only after construction.
 */
using System;







namespace OSRIUtils

{
    public class OSRIPartitioningEventArgs : EventArgs

    {

        private OSRIPartitioningStatus m_status;

        private int m_percentage;



        public OSRIPartitioningEventArgs(OSRIPartitioningStatus argStatus)

        {

            m_status = argStatus;

            // Each status maps to its fixed starting percentage in PartitionRecreatingProgress. Any
            // other status reports 0.
            switch (m_status)

            {

                case OSRIPartitioningStatus.Downloading:

                    m_percentage = PartitionRecreatingProgress.DOWNLOADING;

                    break;

                case OSRIPartitioningStatus.Deleting:

                    m_percentage = PartitionRecreatingProgress.DELETING;

                    break;

                case OSRIPartitioningStatus.Praparing:

                    m_percentage = PartitionRecreatingProgress.PREPARING;

                    break;

                case OSRIPartitioningStatus.Creating:

                    m_percentage = PartitionRecreatingProgress.CREATING;

                    break;

                case OSRIPartitioningStatus.Translating:

                    m_percentage = PartitionRecreatingProgress.TRANSLATING;

                    break;

                default:

                    m_percentage = 0;

                    break;

            }

        }



        /// <summary>
        /// argCountOfSchema is expected to be positive. The division is done in float, so a zero
        /// count does not throw here.
        /// </summary>
        public OSRIPartitioningEventArgs(int argIndexOfSchema, int argCountOfSchema)

        {

            m_status = OSRIPartitioningStatus.Creating;

            // Spreads 73 points across the schemas. For example, with index 2 of 4 the result is
            // 73*2/4 = 36.5, which the int cast truncates to 36 before it is added to CREATING.
            float localPercentage = 73f * argIndexOfSchema / argCountOfSchema;

            m_percentage = PartitionRecreatingProgress.CREATING + (int)localPercentage;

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
