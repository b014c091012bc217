/*
 * Reads, replicates and lists Alranor contact records through NHibernate sessions managed by
 * Spring. Load and LoadAll run in Spring-declared read-only transactions on the shared session.
 * Replicate opens and commits its own session and transaction. LoadAll builds a query for the
 * client ids of non-archived projects and nests it inside the contact query, then returns only the
 * id and last-update time of each matching contact.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Spring.Data.NHibernate;
using Spring.Data.NHibernate.Generic;
using Spring.Data.NHibernate.Generic.Support;
using Spring.Transaction.Interceptor;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public class AlranorContactDao : HibernateDaoSupport, IAlranorContactDao
    {
        [Transaction(ReadOnly = true)]
        public AlranorContact Load(string id)
        {
            // A null, empty or whitespace-only id is rejected before any session work is done.
            if (String.IsNullOrWhiteSpace(id))
                throw new ArgumentOutOfRangeException(nameof(id), "AlranorContact Id cannot be empty.");

            // NHibernate Load, unlike Get, may return an uninitialized proxy. A missing row can
            // therefore fail only when the object is first used.
            return HibernateTemplate.Load<AlranorContact>(id);
        }

        [Transaction(ReadOnly = true)]
        public IList<AlranorContactShort> LoadAll()
        {
            // The query is only composed here and not executed, so projectClientIds stays deferred
            // until the contact query runs.
            var projects = Session.Query<AlranorProject>();

            var projectClientIds = 
                projects
                    .Where(project => !project.Archived)
                    .Select(project => project.ClientId);

            // Only return Contact records if they belong to an active Project
            var contactShorts = 
                Session
                    .Query<AlranorContact>()
                    .Where(contact => contact.ClientName != null && projectClientIds.Contains(contact.Id) || contact.ClientName != null && contact.ClientStatus == "Active")
                    .Select(contact => new AlranorContactShort {Id = contact.Id, LastUpdate = contact.LastUpdate})
                    .ToList();

            // The rows are converted after ToList, in memory, so the conversion stays out of the
            // translated query.
            foreach (var contactShort in contactShorts)
            {
                // A null LastUpdate stays null. A value whose Kind is Unspecified or Local is
                // treated as local time and shifted to UTC.
                contactShort.LastUpdate = contactShort.LastUpdate?.ToUniversalTime();
            }

            return contactShorts;
        }

        public virtual AlranorContact Replicate(AlranorContact obj)
        {
            using (var session = SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // LatestVersion overwrites an existing row only when the given object's version is
                // newer. The object is returned unchanged either way.
                session.Replicate(obj, ReplicationMode.LatestVersion);
                // If Replicate throws, Commit is skipped and the transaction is disposed without
                // being committed.
                transaction.Commit();
                return obj;
            }
        }
    }
}
