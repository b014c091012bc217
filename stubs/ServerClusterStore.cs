// Stand-in for the server cluster's databases. The CRM database is a plain in-memory store, one
// static set of tables: reads return copies and writes store copies, as a database would. The host
// database that ContactUtils queries with its own SQL is SQLite through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Database
{
    public static class MemoryStore
    {
        private static readonly Dictionary<Type, object> Tables = new Dictionary<Type, object>();
        private static readonly JsonSerializerSettings CopySettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        /// <summary>
        /// The rows of type T in insertion order; key, when given, tells two tables of one row type
        /// apart.
        /// </summary>
        public static List<T> Table<T>(Type key = null) => Get(key ?? typeof(T), () => new List<T>());

        /// <summary>
        /// The rows of type T by their id.
        /// </summary>
        public static Dictionary<Guid, T> Rows<T>() => Get(typeof(Dictionary<Guid, T>), () => new Dictionary<Guid, T>());

        private static TTable Get<TTable>(Type key, Func<TTable> create)
        {
            lock (Tables)
            {
                if (!Tables.TryGetValue(key, out object table))
                {
                    Tables[key] = table = create();
                }
                return (TTable)table;
            }
        }

        internal static T Copy<T>(T item) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item, CopySettings), CopySettings);

        public static void Reset()
        {
            lock (Tables)
            {
                Tables.Clear();
            }
        }

        internal static T Read<T>(Guid id) where T : class => Rows<T>().TryGetValue(id, out T row) ? Copy(row) : null;

        /// <summary>
        /// Sets ModifiedOn on the record passed in, relates each of the given entities that is not
        /// yet related to it, and stores a copy of item under the record's id.
        /// </summary>
        internal static void Save<T>(T item, StoredObject record, EntityType type, IEnumerable<PELDEBEX.ServerCluster.Object.Entity> related)
        {
            record.ModifiedOn = DateTime.UtcNow;
            foreach (var entity in related.Where(e => !EntityRelationOps.Contains(null, e.EntityType, e.Id, type, record.Id, EntityRelationType.Related)).ToList())
            {
                EntityRelationOps.Insert(null, entity.EntityType, entity.Id, type, record.Id, EntityRelationType.Related);
            }
            Rows<T>()[record.Id] = Copy(item);
        }
    }

    /// <summary>
    /// A name-value list of SQL parameters.
    /// </summary>
    public class Parameters : Dictionary<string, object>
    {
    }

    public class AccessConnection
    {
        private DbConnection _connection;

        /// <summary>
        /// The reader of the last query.
        /// </summary>
        public IDataReader ADOReader { get; private set; }

        internal void Open(DbConnection connection, IDataReader reader)
        {
            Close();
            _connection = connection;
            ADOReader = reader;
        }

        internal void Close()
        {
            ADOReader?.Dispose();
            _connection?.Dispose();
            ADOReader = null;
            _connection = null;
        }
    }

    /// <summary>
    /// A unit of work on the host database; the in-memory Ops take it as their first argument.
    /// </summary>
    public class Access : IDisposable
    {
        public AccessConnection Connection { get; } = new AccessConnection();

        public static Access NewAccess(string name) => new Access();

        /// <summary>
        /// Runs sql with its parameters on the host database named by the InfoFlo connection
        /// string and leaves the reader in Connection.ADOReader.
        /// </summary>
        public void Query(string sql, Parameters parameters, int timeout)
        {
            DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            connection.ConnectionString = ConfigurationManager.ConnectionStrings["InfoFlo"].ConnectionString;
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = timeout;
            foreach (var parameter in parameters)
            {
                DbParameter dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameter.Key;
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            Connection.Open(connection, command.ExecuteReader());
        }

        public void Dispose() => Connection.Close();
    }

    public static class EntityDao<T>
    {
        public static IList<T> LoadAll(Access access, int timeout) => MemoryStore.Table<T>().Select(MemoryStore.Copy).ToList();
    }
}
