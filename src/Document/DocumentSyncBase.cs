/*
 * Runs one pass over a watched folder for one kind of entity. Subclasses name the entity type they
 * handle and map a file name to a user, an entity and a title. This base hands each file to the
 * save service and logs the outcome. A file that fails anywhere is moved to an Error folder so the
 * next pass does not try it again.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    public abstract class DocumentSyncBase : IDocumentSync
    {
        private static readonly ILogger Log = PELDEBEX.Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IDocumentSaveService _documentSaveService;

        public abstract string HandledEntityType { get; }

        protected abstract (Guid authorizedUserGuid, PELDEBEX.ServerCluster.Object.Entity entity, string relatedToTitle) GetRelatedInfoBasedOnFileName(string fileName);

        protected DocumentSyncBase(IDocumentSaveService documentSaveService)
        {
            _documentSaveService = documentSaveService;
        }

        public void Sync(DocumentSyncConfig documentSyncConfig)
        {
            string physicalPath = documentSyncConfig.PhysicalPath;
            string relativePath = documentSyncConfig.RelativePath;
            try
            {
                // Only top-level files are listed, so the Error subfolder is not rescanned; a
                // missing or unreadable folder lands in the outer catch, which just logs it.
                string[] files = Directory.GetFiles(physicalPath);
                foreach (string file in files)
                {
                    // Each file has its own try, so one bad name or failed save does not stop the
                    // rest of the folder.
                    try
                    {
                        var (authorizedUserGuid, entity, relatedToTitle) = GetRelatedInfoBasedOnFileName(file);
                        bool saved = _documentSaveService.SaveFile(physicalPath, relativePath, file, authorizedUserGuid, entity);

                        if (saved)
                        {
                            Log.LogInformation("File uploaded:" + file + " uploaded successfully.");
                        }
                        else
                        {
                            Log.LogInformation($"Export bound to folder '{relativePath}' for {entity.EntityType} '{relatedToTitle}'");
                        }

                    }
                    catch (Exception exception)
                    {
                        Log.LogError(exception, "File uploaded:" + file + " to WordPress failed.");
                        // The move has its own guard: if it fails, for example because a file of
                        // that name is already in Error, the file stays in place and is tried
                        // again on the next pass.
                        try
                        {
                            string errorFolder = Path.Combine(physicalPath, "Error");
                            Disk.SafeCreateDirectory(errorFolder);

                            File.Move(file, Path.Combine(errorFolder, Path.GetFileName(file)));
                        }
                        catch (Exception e)
                        {
                            Log.LogError(e, "Move file to error folder:" + file + " failed.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Scanning directory: " + physicalPath + " failed.");
            }
        }
    }
}
