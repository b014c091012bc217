namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// 文档同步服务
    /// </summary>
    public interface IDocumentSyncService
    {
        /// <summary>
        /// 开始
        /// </summary>
        void Start();

        /// <summary>
        /// 停止
        /// </summary>
        void Stop();
    }
}
