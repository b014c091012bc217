/*
 * Carries a contact and its company names as a sync entity, taking title and id from the contact
 * when one is attached.
 */
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using System.Collections.Generic;
    using PELDEBEX.ServerCluster.Client;

    public class ContactSyncItem : PELDEBEX.ServerCluster.Common.AlranorSyncEntity
    {
        public ContactLong ContactLong { get; set; }

        public IList<string> CompanyNames { get; set; }
 
        #region base implementation

        public override string DisplayTitle
        {
            get { return ContactLong?.Contact?.ToString(); }
        }
        #endregion base implementation

        public System.Guid Id
        {
            // The setter only fills _id, which is returned just while ContactLong or its Contact
            // is null.
            get => ContactLong?.Contact?.Id ?? _id;
            set => _id = value;
        }
        private System.Guid _id;

    }
}
