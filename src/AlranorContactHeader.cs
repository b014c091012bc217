/*
 * Sync header for a contact that carries a display name on top of the shared Alranor sync header
 * fields.
 */
using System.Data.Common;
using NHibernate;
using Spring.Data.NHibernate;
using Spring.Data.NHibernate.Generic;
using Spring.Transaction.Interceptor;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public class AlranorContactHeader : AlranorSyncHeader
    {
        public string Name { get; set; }
    }
}
