/*
 * Holds one Alranor project row: text fields keyed by Id, a bool Archived flag and a nullable
 * LastUpdate, which is the value AlranorProjectShort lists beside each Id.
 */
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// A project (job file) in the Alranor database, mapped by NHibernate (Mappings/AlranorProject.hbm.xml).
    /// ClientId is the Id of its AlranorContact.
    /// </summary>
    public class AlranorProject
    {
        public virtual string Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string ClientId { get; set; }
        public virtual string FileNo { get; set; }
        public virtual string TicketId { get; set; }
        /// <summary>
        /// Active is text, not a bool like Archived, so it keeps whatever the column stores.
        /// </summary>
        public virtual string Active { get; set; }
        public virtual string Boro { get; set; }
        public virtual string Block { get; set; }
        public virtual string Lot { get; set; }
        public virtual string HighLot { get; set; }
        public virtual string Applicant { get; set; }
        public virtual string StreetNumber { get; set; }
        public virtual string Street { get; set; }
        public virtual string ZipCode { get; set; }
        public virtual string TaxClass { get; set; }
        public virtual string BldgClass { get; set; }
        public virtual bool Archived { get; set; }
        /// <summary>
        /// Nullable, so a row without an update time reads as null.
        /// </summary>
        public virtual System.DateTime? LastUpdate { get; set; }
    }
}
