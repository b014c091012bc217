/*
 * Carries one project for the Alranor sync, deriving its title and id from the loaded ProjectLong.
 */
using System;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public class ProjectSyncItem : AlranorSyncEntity
    {
        private Guid _id;
        private ProjectLong _projectLong;

        public ProjectLong ProjectLong
        {
            get => _projectLong;
            set => _projectLong = value;
        }

        public override string DisplayTitle => ProjectLong?.Project?.Name;

        public Guid Id
        {
            // The set value is returned only while ProjectLong or its Project is null.
            get => ProjectLong?.Project?.Id ?? _id;
            set => _id = value;
        }
    }
}
