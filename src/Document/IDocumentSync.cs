namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// 文档同步接口
    /// </summary>
    public interface IDocumentSync
    {
        /// <summary>
        /// 获取要同步的实体类型
        /// </summary>
        string HandledEntityType { get; }

        /// <summary>
        /// 同步
        /// </summary>
        void Sync(DocumentSyncConfig documentSyncConfig);
    }
}
