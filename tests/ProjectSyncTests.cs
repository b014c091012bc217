/*
 * Drives project sync from Alranor projects into InfoFlo projects and their relations. The
 * constructor seeds categories and project types both named NB and ALT, two properties named Yes,
 * and a projects.db holding two contacts and two projects, P1 for C1 and P2 for C2. Each test
 * syncs contacts first so the clients are paired. SyncProjects then builds a ProjectSync from the
 * main and secondary category ids and services taken from the Spring context, loads its run
 * configuration for TestHost.UserId and syncs. Results are read back through the Alranor project
 * headers and Member relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Sync.Alranor;
using Spring.Context.Support;
using Xunit;
using Entity = PELDEBEX.ServerCluster.Object.Entity;

namespace Tests
{
    public class ProjectSyncTests
    {
        private static readonly Guid NewBuilding = Guid.NewGuid();
        private static readonly Guid Alteration = Guid.NewGuid();
        private static readonly Guid NewBuildingType = Guid.NewGuid();
        private static readonly Guid AlterationType = Guid.NewGuid();
        private static readonly Guid Open = Guid.NewGuid();
        private readonly IAlranorContactDao _contacts;
        private readonly IAlranorProjectDao _projects;

        public ProjectSyncTests()
        {
            TestHost.StartHost();
            // Category and type names match the FileNo values, which is how a project's type and
            // category are expected to be chosen.
            TestHost.AddCategory(NewBuilding, "NB");
            TestHost.AddCategory(Alteration, "ALT");
            MemoryStore.Table<ProjectType>().AddRange(new[] { new ProjectType { Id = NewBuildingType, Name = "NB" }, new ProjectType { Id = AlterationType, Name = "ALT" } });
            // Both properties are named Yes but differ in type; the project's Status must resolve
            // to the State one, Open.
            MemoryStore.Table<ProjectProperty>().AddRange(new[]
            {
                new ProjectProperty { Id = Open, Name = "Yes", PropertyType = ProjectPropertyType.State },
                new ProjectProperty { Id = Guid.NewGuid(), Name = "Yes", PropertyType = ProjectPropertyType.Height },
            });
            TestHost.CreateDatabase("projects.db");
            var context = TestHost.AlranorContext("projects.db");
            _contacts = context.GetObject<IAlranorContactDao>();
            _projects = context.GetObject<IAlranorProjectDao>();
            _contacts.Replicate(new AlranorContact { Id = "C1", ClientName = "John Smith", ClientStatus = "client", ClientAdd1 = "Acme Ltd", LastUpdate = TestHost.At(0) });
            _contacts.Replicate(new AlranorContact { Id = "C2", ClientName = "Jane Doe", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            Replicate("P1", "C1", "NB", 0);
            Replicate("P2", "C2", "ALT", 0);
        }

        /// <summary>
        /// The minute argument sets LastUpdate, so a later call with a larger minute is seen as a
        /// change by the next sync; the ticket id is built in the bracketed [T-id] form.
        /// </summary>
        private void Replicate(string id, string clientId, string fileNo, int minute, bool archived = false) =>
            _projects.Replicate(new AlranorProject
            {
                Id = id, Name = "Job " + id, ClientId = clientId, FileNo = fileNo, TicketId = "[T-" + id + "]", Active = "Yes",
                Boro = "Manhattan", Block = "12", Archived = archived, LastUpdate = TestHost.At(minute)
            });

        private void SyncProjects()
        {
            var context = ContextRegistry.GetContext();
            var projectSync = new ProjectSync(_projects, TestHost.MainCategoryId, TestHost.SecondaryCategoryId,
                context.GetObject<IEntityRelationService>(), context.GetObject<IProjectService>(), context.GetObject<IProjectTypeService>("ProjectTypeService"));
            projectSync.LoadConfig(TestHost.RunConfig(true), TestHost.UserId);
            projectSync.Sync();
        }

        /// <summary>
        /// Null when no header for this user carries the Alranor id, meaning the project was not
        /// synced.
        /// </summary>
        private static ProjectLong InfoFloProject(string alranorId) =>
            AlranorProjectHeaderOps.LoadAll(null, TestHost.UserId).Where(h => h.AlranorId == alranorId).Select(h => ProjectOps.Read(null, h.Id)).SingleOrDefault();

        private static Entity InfoFloContact(string alranorId) =>
            new Entity(EntityType.Contact, AlranorContactHeaderOps.LoadContactId(null, TestHost.UserId, alranorId));

        /// <summary>
        /// Lists the entities linked to the given one by Member relations, which are what the
        /// membership checks below rely on.
        /// </summary>
        private static IList<Entity> RelatedTo(Entity entity) => EntityRelationOps.LoadAllEntities(null, entity.EntityType, entity.Id, EntityRelationType.Member);

        private static Entity Category(Guid id) => new Entity(EntityType.Category, id);

        [Fact]
        public void SyncAddsEachAlranorProjectWithItsClientAndFilesThemInTheFileNoCategory()
        {
            TestHost.SyncContacts(_contacts);

            SyncProjects();

            Assert.Equal(2, MemoryStore.Rows<ProjectLong>().Count);
            var project = InfoFloProject("P1").Project;
            // FileNo NB picks the NB type and Active "Yes" picks the Open state; the owner is the
            // sync user.
            Assert.Equal(("Job P1", "[T-P1]", NewBuildingType, Open, TestHost.UserId),
                (project.Name, project.TicketId, project.TypeId, project.Status, project.OwnerId));
            var extensions = InfoFloProject("P1").Extension.Extensions;
            // Boro is stored as a one-item list, while Block and the client id are stored as plain
            // strings.
            Assert.Equal(new List<string> { "Manhattan" }, extensions["1238"]);
            Assert.Equal(("12", "C1"), (extensions["1250"], extensions["318"]));
            var client = InfoFloContact("C1");
            var company = Assert.Single(RelatedTo(client), e => e.EntityType == EntityType.Company);
            var projectEntity = new Entity(EntityType.Project, project.Id);
            // The project's members are its client, the client's company and the FileNo category,
            // and nothing else.
            Assert.Equal(new[] { client, company, Category(NewBuilding) }.OrderBy(e => e.Id), RelatedTo(projectEntity).OrderBy(e => e.Id));
            Assert.Contains(Category(NewBuilding), RelatedTo(client));
            Assert.Contains(Category(NewBuilding), RelatedTo(company));
            // Once C1 has a project, it moves from the main category it got during contact sync
            // into the secondary one.
            Assert.Contains(Category(TestHost.SecondaryCategoryId), RelatedTo(client));
            Assert.DoesNotContain(Category(TestHost.MainCategoryId), RelatedTo(client));
        }

        [Fact]
        public void NewClientAndFileNoMoveParticipantsAndCategoriesAndTheFormerClientBackToMain()
        {
            TestHost.SyncContacts(_contacts);
            SyncProjects();
            var project = new Entity(EntityType.Project, InfoFloProject("P1").Project.Id);

            // Moves P1 to client C2 and FileNo ALT with a later LastUpdate.
            Replicate("P1", "C2", "ALT", 5);
            SyncProjects();

            Assert.Equal(AlterationType, InfoFloProject("P1").Project.TypeId);
            Assert.Contains(InfoFloContact("C2"), RelatedTo(project));
            Assert.DoesNotContain(InfoFloContact("C1"), RelatedTo(project));
            Assert.Contains(Category(Alteration), RelatedTo(project));
            Assert.DoesNotContain(Category(NewBuilding), RelatedTo(project));
            // C1 is no longer the client of any project, so it goes back to the main category and
            // leaves the secondary one.
            Assert.Contains(Category(TestHost.MainCategoryId), RelatedTo(InfoFloContact("C1")));
            Assert.DoesNotContain(Category(TestHost.SecondaryCategoryId), RelatedTo(InfoFloContact("C1")));
        }

        [Fact]
        public void FileNoWithSurroundingSpacesKeepsItsTypeWhenUpdated()
        {
            // The padded FileNo must resolve to NB both when the project is added and when the
            // later update runs.
            Replicate("P1", "C1", " NB ", 0);
            TestHost.SyncContacts(_contacts);
            SyncProjects();

            Replicate("P1", "C1", " NB ", 5);
            SyncProjects();

            Assert.Equal(NewBuildingType, InfoFloProject("P1").Project.TypeId);
        }

        [Fact]
        public void ArchivedAlranorProjectIsMarkedComplete()
        {
            TestHost.SyncContacts(_contacts);
            SyncProjects();

            Replicate("P1", "C1", "NB", 5, archived: true);
            SyncProjects();

            // Archived sets PercentComplete to 100; the untouched P2 stays at 0.
            Assert.Equal(100f, InfoFloProject("P1").Project.PercentComplete);
            Assert.Equal(0f, InfoFloProject("P2").Project.PercentComplete);
        }

        [Fact]
        public void ProjectWhoseClientIsNotPairedYetIsTriedAgainNextRun()
        {
            var exclusions = MemoryStore.Table<AlranorSyncExclusion>(typeof(AlranorContactSyncAlranorExclusionOps));
            // Excluding C2 keeps it unpaired, so P2 has no client yet; it is skipped without
            // stopping P1.
            exclusions.Add(new AlranorSyncExclusion { UserId = TestHost.UserId, AlranorId = "C2" });
            TestHost.SyncContacts(_contacts);

            SyncProjects();
            Assert.NotNull(InfoFloProject("P1"));
            Assert.Null(InfoFloProject("P2"));

            // Once C2 is paired, the next run adds P2 even though its LastUpdate has not changed.
            exclusions.Clear();
            TestHost.SyncContacts(_contacts);
            SyncProjects();
            Assert.Contains(InfoFloContact("C2"), RelatedTo(new Entity(EntityType.Project, InfoFloProject("P2").Project.Id)));
        }
    }
}
