using System;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// Settings of the Alranor sync, stored as XML by AlranorConfigurationDao.
    /// </summary>
    public class AlranorConfiguration
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Minutes between two sync runs.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// The InfoFlo user the synced contacts and projects belong to.
        /// </summary>
        public Guid UserId { get; set; }

        public Guid MainCategoryId { get; set; }

        public Guid SecondaryCategoryId { get; set; }
    }
}
