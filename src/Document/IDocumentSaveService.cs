using System;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;

    /// <summary>
    /// 文档保存服务
    /// </summary>
    public interface IDocumentSaveService
    {
        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="physicalPath">文件绝对路径</param>
        /// <param name="relativePath">文件相对路径</param>
        /// <param name="file">file</param>
        /// <param name="userId">用户Id</param>
        /// <param name="entity">Entity</param>
        /// <returns></returns>
        bool SaveFile(string physicalPath, string relativePath, string file, Guid userId, Entity entity);
    }
}
