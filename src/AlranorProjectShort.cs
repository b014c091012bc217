namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// The id and update time of an AlranorProject, as AlranorProjectDao.LoadAll lists them.
    /// </summary>
    public class AlranorProjectShort
    {
        public string Id { get; set; }
        public System.DateTime? LastUpdate { get; set; }
    }
}
