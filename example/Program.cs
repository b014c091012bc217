// The start: does the part of the server cluster that loads this module, and no more. It registers
// the host's objects (host.xml), starts the Alranor sync and the document pickup, and stops both
// when Enter is pressed or input ends.
using System;
using System.IO;
using PELDEBEX.ServerCluster.Sync.Alranor;
using PELDEBEX.ServerCluster.Sync.Alranor.Document;
using Spring.Context.Support;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            ContextRegistry.RegisterContext(new XmlApplicationContext("host.xml"));
            foreach (DocumentSyncConfig config in ContextRegistry.GetContext().GetObject<IDocumentSyncConfigDao>().LoadAll())
            {
                Directory.CreateDirectory(config.PhysicalPath);
            }

            var alranorSync = new AlranorSyncService(new AlranorConfigurationDao("alranor-config.xml"));
            var documentSync = new DocumentSyncService();
            alranorSync.Start();
            documentSync.Start();
            Console.WriteLine("Alranor sync and document pickup are running. Press Enter to stop.");

            Console.ReadLine();
            alranorSync.Stop();
            documentSync.Stop();
            Console.WriteLine("Both services have stopped.");
        }
    }
}
