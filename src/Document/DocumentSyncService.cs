/*
 * Runs document sync on a background thread that loops until aborted. Each pass reads the
 * configurations afresh, picks the registered IDocumentSync whose HandledEntityType matches each
 * entry, lets it process that folder, then waits a minute.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    public class DocumentSyncService : IDocumentSyncService
    {
        private static readonly ILogger Log = PELDEBEX.Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private Thread _thread;

        public void Start()
        {
            _thread = new Thread(Run)
            {
                Name = "Document Upload Thread",
                IsBackground = true
            };

            _thread.Start();
            Log.LogDebug("started.");
        }

        public void Stop()
        {
            if (_thread != null)
            {
                if (_thread.IsAlive)
                {
                    _thread.Abort();
                    _thread.Join();
                }
            }
        }

        public void Run()
        {
            IApplicationContext context = ContextRegistry.GetContext();
            while (true)
            {
                try
                {
                    // The DAO and the sync objects are fetched from the Spring context on every
                    // pass, while the context itself is taken once before the loop.
                    IDocumentSyncConfigDao dao = context.GetObject<IDocumentSyncConfigDao>();
                    var documentSyncEntities = context.GetObjects<IDocumentSync>().Values;

                    foreach (var config in dao.LoadAll())
                    {
                        // When several syncs handle the same type, only the first is used; an
                        // entry with no match is logged and skipped.
                        var documentSync = documentSyncEntities.FirstOrDefault(m => m.HandledEntityType.EqualsInvariant(config.EntityType));
                        if (documentSync == null)
                        {
                            Log.LogError("Document sync for " + config.EntityType + " not found");
                            continue;
                        }

                        documentSync.Sync(config);
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
                catch (ThreadAbortException exception)
                {
                    // ResetAbort cancels the automatic rethrow of the abort so that break can end
                    // the loop and the thread exits normally, which Stop waits for with Join.
                    Thread.ResetAbort();
                    Log.LogError(exception, "Thread was aborted.");
                    break;
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Document sync exception");
                    // Sleeping after a failure keeps a recurring error from spinning the loop.
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }
        }
    }
}
