// Stand-in for the server cluster's document store: file bytes are kept in the in-memory store
// under a new id, folders are made one per entity and relative path, and each document is recorded
// and logged.
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.WordPress
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;

    public enum BinaryFileUploadType
    {
        DocumentManager
    }

    public interface IBinaryFileFacade
    {
        /// <summary>
        /// Stores the file's bytes and returns their new id.
        /// </summary>
        Guid SaveFile(string file, EntityType entityType, BinaryFileUploadType uploadType);
    }

    public interface IDocumentFacade
    {
        Guid GetOrCreateFolder(Entity entity, Guid userId, string relativePath);

        void SaveDocument(Guid userId, Entity entity, Guid documentGuid, Guid folderId, string fileName, long length);
    }

    public class DocumentFolder
    {
        public Guid Id { get; set; }
        public Entity Entity { get; set; }
        public string RelativePath { get; set; }
    }

    public class Document
    {
        public Guid UserId { get; set; }
        public Entity Entity { get; set; }
        public Guid BinaryId { get; set; }
        public Guid FolderId { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
    }

    public class BinaryFileFacade : IBinaryFileFacade
    {
        public Guid SaveFile(string file, EntityType entityType, BinaryFileUploadType uploadType)
        {
            var id = Guid.NewGuid();
            MemoryStore.Rows<byte[]>()[id] = File.ReadAllBytes(file);
            return id;
        }
    }

    public class DocumentFacade : IDocumentFacade
    {
        private static readonly ILogger Log = AppLogger.CreateLogger(typeof(DocumentFacade));

        public Guid GetOrCreateFolder(Entity entity, Guid userId, string relativePath)
        {
            var folders = MemoryStore.Table<DocumentFolder>();
            var folder = folders.FirstOrDefault(f => f.Entity.Equals(entity) && f.RelativePath == relativePath);
            if (folder == null)
            {
                folders.Add(folder = new DocumentFolder { Id = Guid.NewGuid(), Entity = entity, RelativePath = relativePath });
            }
            return folder.Id;
        }

        public void SaveDocument(Guid userId, Entity entity, Guid documentGuid, Guid folderId, string fileName, long length)
        {
            MemoryStore.Table<Document>().Add(new Document { UserId = userId, Entity = entity, BinaryId = documentGuid, FolderId = folderId, Name = fileName, Length = length });
            Log.LogInformation("Document {Name} ({Length} bytes) filed under {Type} {Id}", fileName, length, entity.EntityType, entity.Id);
        }
    }
}
