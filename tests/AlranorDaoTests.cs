/*
 * Checks the Alranor contact and project DAOs that a Spring context builds from an objects file.
 * The constructor creates a fresh dao.db and asks TestHost for a context bound to it, so each test
 * starts with empty tables. The Add helper replicates rows through the same DAOs that the
 * assertions then read back. The tests pin down which rows LoadAll hands to sync, how Load treats
 * blank ids and archived projects, and that the connection string written into the objects file
 * decides which database a new context uses.
 */
using System;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Sync.Alranor;
using Xunit;

namespace Tests
{
    public class AlranorDaoTests
    {
        private readonly IAlranorContactDao _contacts;
        private readonly IAlranorProjectDao _projects;

        public AlranorDaoTests()
        {
            TestHost.CreateDatabase("dao.db");
            var context = TestHost.AlranorContext("dao.db");
            _contacts = context.GetObject<IAlranorContactDao>();
            _projects = context.GetObject<IAlranorProjectDao>();
        }

        /// <summary>
        /// Stamps the contact with TestHost.At(1) and its projects with TestHost.At(2), so the
        /// LastUpdate checks can tell a contact date from a project date.
        /// </summary>
        private void Add(string id, string name, string status, params (string id, bool archived)[] projects)
        {
            _contacts.Replicate(new AlranorContact { Id = id, ClientName = name, ClientStatus = status, LastUpdate = TestHost.At(1) });
            foreach (var project in projects)
            {
                _projects.Replicate(new AlranorProject { Id = project.id, Name = "Job " + project.id, ClientId = id, Archived = project.archived, LastUpdate = TestHost.At(2) });
            }
        }

        [Fact]
        public void DaosFromTheObjectsFileListAndLoadTheRecordsToSync()
        {
            // C1 is listed for its Active status and C2 for its open project. C3 has only an
            // archived project and C4 has no name, so both are expected to be left out, along with
            // P2 and P3.
            Add("C1", "Active Client", "Active");
            Add("C2", "Project Client", "client", ("P1", false));
            Add("C3", "Archived Client", "client", ("P2", true));
            Add("C4", null, "Active", ("P3", false));

            var contacts = _contacts.LoadAll();
            Assert.Equal(new[] { "C1", "C2" }, contacts.Select(c => c.Id).OrderBy(id => id));
            Assert.All(contacts, c => Assert.Equal(TestHost.At(1).ToUniversalTime(), c.LastUpdate));
            // Loaded dates come back converted to UTC, with Kind set to Utc, whatever kind they
            // were stored with.
            Assert.All(contacts, c => Assert.Equal(DateTimeKind.Utc, c.LastUpdate.Value.Kind));
            var project = Assert.Single(_projects.LoadAll());
            Assert.Equal("P1", project.Id);
            Assert.Equal(TestHost.At(2).ToUniversalTime(), project.LastUpdate);

            Assert.Equal("Project Client", _contacts.Load("C2").ClientName);
            Assert.Equal("C2", _projects.Load("P1").ClientId);
        }

        [Fact]
        public void LoadRejectsBlankIdsAndTreatsArchivedProjectsAsAbsent()
        {
            Add("C3", "Archived Client", "client", ("P2", true));

            Assert.Throws<ArgumentOutOfRangeException>(() => _contacts.Load(" "));
            Assert.Throws<ArgumentOutOfRangeException>(() => _projects.Load(""));
            // An archived project loads as null, yet HasPropertyByAlranorContactId still counts it
            // for its client.
            Assert.Null(_projects.Load("P2"));
            Assert.True(_projects.HasPropertyByAlranorContactId("C3"));
            Assert.False(_projects.HasPropertyByAlranorContactId("C9"));
        }

        [Fact]
        public void ConnectionStringOfTheObjectsFileChoosesTheDatabase()
        {
            Add("C1", "First Database", "Active");
            TestHost.CreateDatabase("dao2.db");

            // A context built afterwards from the same objects file reads this string, so it opens
            // the empty dao2.db instead of dao.db.
            AlranorUtils.WriteConnectionString(Constant.AlranorObject, "Data Source=dao2.db");

            Assert.Equal("Data Source=dao2.db", AlranorUtils.ReadConnectionString(Constant.AlranorObject));
            var other = new Spring.Context.Support.XmlApplicationContext(Constant.AlranorObject).GetObject<IAlranorContactDao>();
            Assert.Empty(other.LoadAll());
            // An objects file with no entries gives a null connection string rather than an error.
            File.WriteAllText("no-entry.xml", "<objects />");
            Assert.Null(AlranorUtils.ReadConnectionString("no-entry.xml"));
        }
    }
}
