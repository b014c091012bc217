/*
 * Holds one Alranor client row as text fields plus a nullable update time. Id is the key that
 * IAlranorContactDao.Load takes, and Id with LastUpdate are the two values that
 * AlranorContactShort repeats for listings.
 */
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// A client record in the Alranor database, mapped by NHibernate (Mappings/AlranorContact.hbm.xml).
    /// </summary>
    public class AlranorContact
    {
        /// <summary>
        /// Every member is virtual so that NHibernate can subclass the class for its lazy-loading
        /// proxies.
        /// </summary>
        public virtual string Id { get; set; }
        public virtual string ClientName { get; set; }
        public virtual string ClientStatus { get; set; }
        public virtual string ClientAdd1 { get; set; }
        public virtual string ClientAdd2 { get; set; }
        public virtual string ClientAdd3 { get; set; }
        public virtual string ClientCityState { get; set; }
        public virtual string ClientZipCode { get; set; }
        public virtual string ClientAttention { get; set; }
        public virtual string ClientSalutation { get; set; }
        public virtual string ClientEmail { get; set; }
        public virtual string ClientEmail2 { get; set; }
        public virtual string ClientEmail3 { get; set; }
        public virtual string ClientBusPhone1 { get; set; }
        public virtual string ClientBusPhone2 { get; set; }
        public virtual string ClientFax { get; set; }
        public virtual string ClientResPhone { get; set; }
        public virtual System.DateTime? LastUpdate { get; set; }

        /// <summary>
        /// Turns a contact into its client name, which is null when the row has none.
        /// </summary>
        public override string ToString() => ClientName;
    }
}
