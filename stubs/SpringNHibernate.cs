// Stand-in for Spring.NET's NHibernate support: the session factory object, the DAO base class and
// its template, with only the members the Alranor DAOs call.
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using Spring.Objects.Factory;

namespace Spring.Data.NHibernate
{
    /// <summary>
    /// Builds the NHibernate ISessionFactory over SQLite (MonoSqliteDriver) from a connection string
    /// and the assembly that embeds the .hbm.xml mappings.
    /// </summary>
    public class LocalSessionFactoryObject : IFactoryObject
    {
        public string ConnectionString { get; set; }

        public string MappingAssembly { get; set; }

        public object GetObject()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<MonoSqliteDriver>();
                db.ConnectionString = ConnectionString;
            });
            configuration.AddAssembly(MappingAssembly);
            return configuration.BuildSessionFactory();
        }
    }
}

namespace Spring.Data.NHibernate.Generic
{
    public class HibernateTemplate
    {
        private readonly ISessionFactory _sessionFactory;

        public HibernateTemplate(ISessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        /// <summary>
        /// ISession.Load on a session of its own, left open so that the proxy can load later.
        /// </summary>
        public T Load<T>(object id) => _sessionFactory.OpenSession().Load<T>(id);
    }
}

namespace Spring.Data.NHibernate.Generic.Support
{
    public abstract class HibernateDaoSupport
    {
        private ISession _session;

        public ISessionFactory SessionFactory { get; set; }

        /// <summary>
        /// The DAO's session from SessionFactory, opened at first use. It is cleared at each use, so
        /// every read sees the database as it is.
        /// </summary>
        protected ISession Session
        {
            get
            {
                _session ??= SessionFactory.OpenSession();
                _session.Clear();
                return _session;
            }
        }

        protected HibernateTemplate HibernateTemplate => new HibernateTemplate(SessionFactory);
    }
}
