/*
 * Defines the data-access contract that loads every stored document sync configuration.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// 文档同步
    /// </summary>
    public interface IDocumentSyncConfigDao
    {
        IList<DocumentSyncConfig> LoadAll();
    }
}
