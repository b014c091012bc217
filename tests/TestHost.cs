using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Entity.Constant;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Alranor;
using Spring.Context;
using Spring.Context.Support;

namespace Tests
{
    /// <summary>
    /// What the tests share: SQLite databases made from stubs/alranor.sql, the Alranor objects file
    /// made the way AlranorSyncService.Run makes it, and the host's objects (example/host.xml).
    /// </summary>
    internal static class TestHost
    {
        public static readonly Guid UserId = Guid.NewGuid();
        public static readonly Guid MainCategoryId = Guid.NewGuid();
        public static readonly Guid SecondaryCategoryId = Guid.NewGuid();

        public static List<SentMessage> Messages => MemoryStore.Table<SentMessage>();

        public static DateTime At(int minute) => new DateTime(2026, 3, 1, 9, minute, 0);

        public static void CreateDatabase(string file)
        {
            File.Delete(file);
            Execute(file, File.ReadAllText("alranor.sql"));
        }

        public static void Execute(string file, string sql, params object[] values)
        {
            using var connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            connection.ConnectionString = "Data Source=" + file;
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Past Run's licence check: the objects file written from the resource, pointed at the
        /// database, and the context built from it.
        /// </summary>
        public static IApplicationContext AlranorContext(string databaseFile)
        {
            File.WriteAllText(Constant.AlranorObject, PELDEBEX.ServerCluster.Sync.Alranor.Properties.Resources.AlranorObject);
            AlranorUtils.WriteConnectionString(Constant.AlranorObject, "Data Source=" + databaseFile);
            return new XmlApplicationContext(Constant.AlranorObject);
        }

        /// <summary>
        /// An empty CRM store with the main and secondary categories, and the host's objects
        /// registered.
        /// </summary>
        public static void StartHost()
        {
            MemoryStore.Reset();
            AddCategory(MainCategoryId, null);
            AddCategory(SecondaryCategoryId, null);
            ContextRegistry.RegisterContext(new XmlApplicationContext("host.xml"));
        }

        public static void AddCategory(Guid id, string name, params Guid[] sharedTo) =>
            MemoryStore.Rows<CategoryLong>()[id] = new CategoryLong
            {
                Category = new Category { Id = id, Name = name, OwnerId = UserId },
                SharedToUsers = sharedTo.ToList()
            };

        /// <summary>
        /// The SyncConfig that Run gives both syncs; only the delete flag differs.
        /// </summary>
        public static SyncConfig RunConfig(bool isSyncDeleteFromExternal) => new SyncConfig
        {
            IsEnabled = true,
            SyncMode = PELDEBEX.ServerCluster.Module.SyncMode.OneWayFromExternal,
            IsSyncAddFromExternal = true,
            IsSyncUpdateFromExternal = true,
            IsSyncDeleteFromExternal = isSyncDeleteFromExternal,
        };

        public static void SyncContacts(IAlranorContactDao dao)
        {
            var contactSync = new ContactSync(dao, MainCategoryId, SecondaryCategoryId);
            contactSync.LoadConfig(RunConfig(false), UserId);
            contactSync.Sync();
        }
    }
}
