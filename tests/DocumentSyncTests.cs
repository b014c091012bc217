/*
 * Checks that documents dropped into configured folders are filed under the matching contact or
 * project, and that unmatched files are moved to an Error subfolder. The constructor starts the
 * host, seeds infoflo.db with two contacts carrying client codes 1001 and 1002, saves a project
 * with ticket [T-77], and recreates empty docs/contacts and docs/projects folders. One test runs
 * the whole DocumentSyncService from documentsync.json and waits for the folders to drain; the
 * others call the named sync objects, the id parsers and the configuration DAO directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Sync.Alranor.Document;
using PELDEBEX.ServerCluster.Sync.WordPress;
using Spring.Context.Support;
using Xunit;
using Entity = PELDEBEX.ServerCluster.Object.Entity;

namespace Tests
{
    public class DocumentSyncTests
    {
        private static readonly Guid ContactId = Guid.NewGuid();
        private static readonly Guid ContactOwner = Guid.NewGuid();
        private static readonly Guid ProjectOwner = Guid.NewGuid();
        private readonly Guid _projectId;

        public DocumentSyncTests()
        {
            TestHost.StartHost();
            TestHost.CreateDatabase("infoflo.db");
            // The contact's owner is expected to become the owner of documents filed under it.
            TestHost.Execute("infoflo.db", "insert into Contact values (@p0, @p1, 'Ada', 'Lovelace', '1001'); insert into Object values (@p0, 0);", ContactId, ContactOwner);
            // This contact differs from the first only in its Object row value, and a file naming
            // code 1002 is expected to go to Error.
            TestHost.Execute("infoflo.db", "insert into Contact values (@p0, @p1, 'Gone', 'Away', '1002'); insert into Object values (@p0, 1);", Guid.NewGuid(), ContactOwner);
            var project = new ProjectLong { Project = new Project { Name = "Tower", TicketId = "[T-77]", OwnerId = ProjectOwner } };
            _projectId = new ProjectService().Save(project, true, false).Project.Id;
            // Deleting and recreating the folders clears files and Error subfolders left by an
            // earlier test.
            foreach (var folder in new[] { "docs/contacts", "docs/projects" })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Each file holds its own name as text, so its length equals the name's: "Report
        /// [I-1001].pdf" is 19 characters, hence 19L below.
        /// </summary>
        private static void Drop(string folder, string name) => File.WriteAllText(Path.Combine("docs", folder, name), name);

        /// <summary>
        /// Ordinal order puts "Plans T-77.pdf" before "Plans [T-78].pdf" because 'T' sorts below
        /// '['.
        /// </summary>
        private static string[] Errors(string folder) => Directory.GetFiles(Path.Combine("docs", folder, "Error")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void RunningServiceFilesEachDocumentUnderItsContactOrProject()
        {
            File.WriteAllText("documentsync.json", @"[
                { ""EntityType"": ""Contact"", ""PhysicalPath"": ""docs/contacts"", ""RelativePath"": ""Alranor/Contacts"" },
                { ""EntityType"": ""Project"", ""PhysicalPath"": ""docs/projects"", ""RelativePath"": ""Alranor/Projects"" } ]");
            Drop("contacts", "Report [I-1001].pdf");
            Drop("contacts", "Report.pdf");
            Drop("projects", "Plans [T-77] rev 2.pdf");
            var service = new DocumentSyncService();

            service.Start();
            var clock = Stopwatch.StartNew();
            // GetFiles does not look into the Error subfolders, so the loop ends once every
            // top-level file has been filed or moved, or after 30 seconds.
            while (Directory.GetFiles("docs/contacts").Concat(Directory.GetFiles("docs/projects")).Any() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            service.Stop();

            var documents = MemoryStore.Table<Document>();
            var folders = MemoryStore.Table<DocumentFolder>();
            var contactDocument = Assert.Single(documents, d => d.Entity.Equals(new Entity(EntityType.Contact, ContactId)));
            Assert.Equal(("Report [I-1001].pdf", 19L, ContactOwner), (contactDocument.Name, contactDocument.Length, contactDocument.UserId));
            Assert.Equal("Alranor/Contacts", folders.Single(f => f.Id == contactDocument.FolderId).RelativePath);
            var projectDocument = Assert.Single(documents, d => d.Entity.Equals(new Entity(EntityType.Project, _projectId)));
            Assert.Equal(("Plans [T-77] rev 2.pdf", ProjectOwner), (projectDocument.Name, projectDocument.UserId));
            Assert.Equal("Alranor/Projects", folders.Single(f => f.Id == projectDocument.FolderId).RelativePath);
            Assert.Equal("Plans [T-77] rev 2.pdf", System.Text.Encoding.UTF8.GetString(MemoryStore.Rows<byte[]>()[projectDocument.BinaryId]));
            // The file without a marker is the only failure; no project file failed, so no Error
            // folder is made there.
            Assert.Equal(new[] { "Report.pdf" }, Errors("contacts"));
            Assert.False(Directory.Exists("docs/projects/Error"));
        }

        [Fact]
        public void FileWhoseIdMatchesNothingGoesToTheErrorFolder()
        {
            // Code 9999 matches no contact, 1002 names only the contact with the differing Object
            // row, T-78 matches no project, and "Plans T-77.pdf" lacks brackets, so all four are
            // expected to fail.
            Drop("contacts", "Report [I-9999].pdf");
            Drop("contacts", "Report [I-1002].pdf");
            Drop("projects", "Plans [T-78].pdf");
            Drop("projects", "Plans T-77.pdf");
            var context = ContextRegistry.GetContext();

            context.GetObject<IDocumentSync>("ContactDocumentSync").Sync(new DocumentSyncConfig { PhysicalPath = "docs/contacts", RelativePath = "Contacts" });
            context.GetObject<IDocumentSync>("ProjectDocumentSync").Sync(new DocumentSyncConfig { PhysicalPath = "docs/projects", RelativePath = "Projects" });

            Assert.Equal(new[] { "Report [I-1002].pdf", "Report [I-9999].pdf" }, Errors("contacts"));
            Assert.Equal(new[] { "Plans T-77.pdf", "Plans [T-78].pdf" }, Errors("projects"));
            Assert.Empty(MemoryStore.Table<Document>());
        }

        [Fact]
        public void IdsAreTakenFromTheBracketedMarkerOfTheFileName()
        {
            var contacts = new ContactDocumentSync(null);
            var projects = new ProjectDocumentSync(null);

            // The client id is the text after "I-" in the marker, with the prefix matched
            // regardless of case; an unclosed bracket gives an empty string.
            Assert.Equal("1001", contacts.GetClientId("/in/Report [I-1001].pdf"));
            Assert.Equal("7", contacts.GetClientId("Report [i-7].pdf"));
            Assert.Equal("", contacts.GetClientId("Report [I-1001.pdf"));
            // The ticket id keeps its brackets and is the first bracketed marker, so a later "[2]"
            // is ignored.
            Assert.Equal("[T-77]", projects.GetTicketId("/in/Plans [T-77] rev [2].pdf"));
            Assert.Equal("", projects.GetTicketId("Plans [T-77.pdf"));
        }

        [Fact]
        public void MissingOrUnreadableConfigurationGivesNoWork()
        {
            File.WriteAllText("broken-documentsync.json", "[ { \"EntityType\": ");

            // Neither a missing file nor truncated JSON throws; both give an empty list.
            Assert.Empty(new DocumentSyncConfigDao("missing-documentsync.json").LoadAll());
            Assert.Empty(new DocumentSyncConfigDao("broken-documentsync.json").LoadAll());
        }
    }
}
