/*
 * Stores one synced file as a document of an entity, or sets it aside. It asks for the entity's
 * folder at the relative path, saves the bytes, records the document there and deletes the source.
 * When no folder comes back, the file is moved to an Error folder under the watched path and false
 * is returned.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Sync.WordPress;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    public class DocumentSaveService : IDocumentSaveService
    {
        private static readonly ILogger Log = PELDEBEX.Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IBinaryFileFacade _binaryFileFacade;
        private readonly IDocumentFacade _documentFacade;

        public DocumentSaveService(IBinaryFileFacade binaryFileFacade, IDocumentFacade documentFacade)
        {
            _binaryFileFacade = binaryFileFacade;
            _documentFacade = documentFacade;
        }

        public bool SaveFile(string physicalPath, string relativePath, string file, Guid userId, PELDEBEX.ServerCluster.Object.Entity entity)
        {
            Guid relatedFolderId = _documentFacade.GetOrCreateFolder(entity, userId, relativePath);
            if (relatedFolderId != Guid.Empty)
            {
                // The binary is saved first because its id links the document record to the stored
                // bytes; the length is read before the source file is deleted below.
                Guid documentGuid = _binaryFileFacade.SaveFile(file, entity.EntityType, BinaryFileUploadType.DocumentManager);
                FileInfo fileInfo = new FileInfo(file);
                long length = fileInfo.Length;
                string fileName = Path.GetFileName(file);
                _documentFacade.SaveDocument(userId, entity, documentGuid, relatedFolderId, fileName, length);

                Disk.SafeDelete(file);

                return true;
            }

            string errorFolder = Path.Combine(physicalPath, "Error");
            Disk.SafeCreateDirectory(errorFolder);
            File.Move(file, Path.Combine(errorFolder, Path.GetFileName(file)));
            return false;
        }

    }
}
