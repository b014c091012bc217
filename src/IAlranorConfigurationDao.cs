namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public interface IAlranorConfigurationDao
    {
        AlranorConfiguration Get();
        void Save(AlranorConfiguration alranorConfiguration);
    }
}
