/*
 * Reads Alranor projects through the Spring-managed NHibernate session and writes them through a
 * separate one. Load and LoadAll skip archived projects, and LoadAll returns only projects whose
 * client contact has a name. Replicate stores a whole project in its own transaction.
 */
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using System.Collections.Generic;
    using System.Linq;
    using NHibernate;
    using NHibernate.Linq;
    using Spring.Data.NHibernate.Generic.Support;
    using Spring.Transaction.Interceptor;

    public class AlranorProjectDao : HibernateDaoSupport, IAlranorProjectDao
    {
        #region Read Mutateions

        [Transaction(ReadOnly = true)]
        public AlranorProject Load(string id)
        {
            // Null, empty or whitespace ids are rejected before any query runs.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new System.ArgumentOutOfRangeException(nameof(id), "empty for loading alranor project!");
            }
            // Returns null when no unarchived project has this id, while more than one match makes
            // SingleOrDefault throw.
            return Session.Query<AlranorProject>().SingleOrDefault(a => a.Id == id && !a.Archived);
        }

        [Transaction(ReadOnly = true)]
        public IList<AlranorProjectShort> LoadAll()
        {
            IList<AlranorProjectShort> projects =  (from p in Session.Query<AlranorProject>()
                join c in Session.Query<AlranorContact>() on p.ClientId equals c.Id
                where !p.Archived && c.ClientName != null
                select new AlranorProjectShort
                {
                    Id = p.Id,
                    LastUpdate = p.LastUpdate
                }).ToList();
            // Conversion runs in memory after ToList, where Utc values stay as they are and Local
            // or Unspecified ones are read as local time.
            foreach (var project in projects)
            {
                if (project.LastUpdate.HasValue)
                {
                    project.LastUpdate = project.LastUpdate.Value.ToUniversalTime(); 
                }
            }
            return projects;
        }


        #endregion

        /// <summary>
        /// Replicates the project via NHibernate,
        /// so we can override the complete project.
        /// </summary>
        public virtual AlranorProject Replicate(AlranorProject alranorProject)
        {
            using ISession ses = SessionFactory.OpenSession();
            using ITransaction tx = ses.BeginTransaction();
            // LatestVersion keeps whichever of the stored row and the given object has the newer
            // version, and disposing without Commit rolls back.
            ses.Replicate(alranorProject, ReplicationMode.LatestVersion);
            tx.Commit();
            return alranorProject;
        }

        public bool HasPropertyByAlranorContactId(string alranorClientId)
        {
            // Archived projects are counted too.
            return Session.Query<AlranorProject>().Count(a => a.ClientId == alranorClientId)
                   > 0;
        }
    }
}
