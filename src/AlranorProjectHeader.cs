namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using PELDEBEX.ServerCluster.Common;

    /// <summary>
    /// Adds nothing to AlranorSyncHeader.
    /// </summary>
    public class AlranorProjectHeader : AlranorSyncHeader
    {
    }
}
