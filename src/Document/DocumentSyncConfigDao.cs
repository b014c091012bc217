/*
 * Loads the list of sync configurations from a JSON file whose path is given at construction. A
 * missing file, unreadable JSON or a null result all give an empty list, with errors logged rather
 * than thrown, so the sync loop does nothing that pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// This a basic implementation which loads the config from a json file
    /// </summary>
    public class DocumentSyncConfigDao : IDocumentSyncConfigDao
    {
        private static readonly ILogger Log = PELDEBEX.Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly string _configFile;

        public DocumentSyncConfigDao(string configFile)
        {
            _configFile = configFile;
        }

        public IList<DocumentSyncConfig> LoadAll()
        {
            if (File.Exists(_configFile))
            {
                try
                {
                    // The file is read on every call, so edits take effect on the next pass.
                    return JsonUtils.FromJsonFile<IList<DocumentSyncConfig>>(_configFile) ?? new List<DocumentSyncConfig>();
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Error occurred while reading config file.");
                }
            }

            return new List<DocumentSyncConfig>();
        }
    }
}
