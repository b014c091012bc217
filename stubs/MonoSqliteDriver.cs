// Part of the replacement for Alranor's SQL Server: SQLite through Mono.Data.Sqlite, for which
// NHibernate has no driver. The provider is found through its factory, so nothing links to it.
using NHibernate.Driver;

namespace Spring.Data.NHibernate
{
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver()
            : base("Mono.Data.Sqlite", "Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql => true;

        public override bool UseNamedPrefixInParameter => true;

        public override string NamedPrefix => "@";

        public override bool SupportsMultipleOpenReaders => false;
    }
}
