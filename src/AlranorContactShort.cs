namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// The id and update time of an AlranorContact, as AlranorContactDao.LoadAll lists them.
    /// </summary>
    public class AlranorContactShort
    {
        public string Id { get; set; }
        public System.DateTime? LastUpdate { get; set; }
    }
}
