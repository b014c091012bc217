/*
 * Drives contact sync from Alranor rows into InfoFlo contacts. The constructor starts the host,
 * creates a fresh contacts.db and takes the contact and project DAOs from its context. Each test
 * replicates Alranor rows, runs TestHost.SyncContacts and reads the result back through the header
 * that pairs an Alranor id with an InfoFlo contact id for TestHost.UserId. Counts of
 * TestHost.Messages per queue show which inserts and updates a run published. The theories at the
 * end call AlranorContactSyncUtils directly to pin down name splitting, phone parsing and default
 * flags without a sync run.
 */
using System;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Sync.Alranor;
using Xunit;

namespace Tests
{
    public class ContactSyncTests
    {
        private readonly IAlranorContactDao _dao;
        private readonly IAlranorProjectDao _projects;

        public ContactSyncTests()
        {
            TestHost.StartHost();
            TestHost.CreateDatabase("contacts.db");
            var context = TestHost.AlranorContext("contacts.db");
            _dao = context.GetObject<IAlranorContactDao>();
            _projects = context.GetObject<IAlranorProjectDao>();
        }

        /// <summary>
        /// A contact whose status is not Active is listed only as the client of a project.
        /// </summary>
        private void AddProjectFor(string clientId) => _projects.Replicate(new AlranorProject { Id = "P-" + clientId, Name = "Job", ClientId = clientId });

        /// <summary>
        /// Yields null when no header pairs the Alranor id with a contact, which the exclusion test
        /// relies on.
        /// </summary>
        private static ContactLong InfoFlo(string alranorId) =>
            ContactOps.Read(null, AlranorContactHeaderOps.LoadContactId(null, TestHost.UserId, alranorId));

        /// <summary>
        /// SingleOrDefault gives null when the contact has no company link and throws if it has
        /// more than one.
        /// </summary>
        private static CompanyLong CompanyOf(ContactLong contact) =>
            contact.BusinessEntities.Where(e => e.EntityType == EntityType.Company).Select(e => CompanyOps.Read(null, e.Id)).SingleOrDefault();

        private static int MessagesTo(string queue) => TestHost.Messages.Count(m => m.Queue == queue);

        [Fact]
        public void SyncAddsEveryAlranorContactThenUpdatesOnlyTheChangedOne()
        {
            // The row carries every form the mapping splits: a prefixed name, the company in
            // ClientAdd1, a padded street in ClientAdd2, a "City, Region" pair and a phone with a
            // bracketed area code and an x extension.
            _dao.Replicate(new AlranorContact
            {
                Id = "A1", ClientName = "Mr John Smith", ClientStatus = "client", ClientAdd1 = "Acme Ltd", ClientAdd2 = " 1 Main St ",
                ClientCityState = "Vancouver, BC", ClientZipCode = "V5K 0A1", ClientEmail = "john@acme.test", ClientBusPhone1 = "(250)415-5550x4",
                ClientAttention = "Accounts", LastUpdate = TestHost.At(0)
            });
            _dao.Replicate(new AlranorContact { Id = "A2", ClientName = "Jane Doe", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            // A1's status is not Active, so only this project gets it listed for sync and makes it
            // a client.
            AddProjectFor("A1");

            TestHost.SyncContacts(_dao);

            var john = InfoFlo("A1");
            Assert.Equal(("Mr", "John", "Smith", TestHost.UserId), (john.Contact.Prefix, john.Contact.FirstName, john.Contact.LastName, john.Contact.OwnerId));
            var address = Assert.Single(john.PostAddresses);
            // The street is trimmed, and "Vancouver, BC" is split at the comma into city and
            // region.
            Assert.Equal(("1 Main St", "Vancouver", "BC", "V5K 0A1"), (address.Street1, address.City, address.Region, address.Zip));
            Assert.Equal("john@acme.test", Assert.Single(john.EmailAddresses).Email);
            var phone = Assert.Single(john.PhoneNumbers);
            // "(250)415-5550x4" gives area code 250, the seven remaining digits joined as 4155550,
            // and extension 4.
            Assert.Equal(("250", "4155550", "4"), (phone.AreaCode, phone.LocalNumber, phone.Extension));
            Assert.Equal(("A1", "Accounts"), (john.Extension.Extensions["AlranorContactCode"], john.Extension.Extensions["ClientAttention"]));
            Assert.Equal("Acme Ltd", CompanyOf(john).Company.CompanyName);
            // A1 has a project and lands in the main category; A2 has none and gets no business
            // entities.
            Assert.Contains(new Entity(EntityType.Category, TestHost.MainCategoryId), john.BusinessEntities);
            var jane = InfoFlo("A2");
            Assert.Equal(("Jane", "Doe"), (jane.Contact.FirstName, jane.Contact.LastName));
            Assert.Empty(jane.BusinessEntities);
            Assert.Equal(2, AlranorContactHeaderOps.LoadAll(null, TestHost.UserId).Count);
            // Two new contacts, one new company, and one change notice each for companies and
            // categories.
            Assert.Equal((2, 1, 1, 1), (MessagesTo("Contact.OnNewMessageImpl"), MessagesTo("Company.OnNewMessageImpl"),
                MessagesTo("ItemChanges:Companies"), MessagesTo("ItemChanges:Categories")));

            // A second run with unchanged LastUpdate values must publish nothing and leave
            // ModifiedOn as it was.
            int messages = TestHost.Messages.Count;
            TestHost.SyncContacts(_dao);
            Assert.Equal(messages, TestHost.Messages.Count);
            Assert.Equal(john.Contact.ModifiedOn, InfoFlo("A1").Contact.ModifiedOn);

            // Replicate replaces the whole row, so the newer copy also drops the phone.
            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "Mrs Anna Smith", ClientStatus = "client", ClientAdd1 = "Acme Ltd", LastUpdate = TestHost.At(5) });
            TestHost.SyncContacts(_dao);

            var anna = InfoFlo("A1");
            // The contact id is unchanged while prefix and first name are new, so the update edits
            // the existing contact and publishes no further Contact message.
            Assert.Equal((john.Contact.Id, "Mrs", "Anna"), (anna.Contact.Id, anna.Contact.Prefix, anna.Contact.FirstName));
            Assert.Empty(anna.PhoneNumbers);
            Assert.Equal(2, MessagesTo("Contact.OnNewMessageImpl"));
            Assert.Equal(jane.Contact.ModifiedOn, InfoFlo("A2").Contact.ModifiedOn);
        }

        [Fact]
        public void ChangedCompanyNameRenamesTheLinkedCompanyAndABlankOneUnlinksIt()
        {
            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "John Smith", ClientStatus = "Active", ClientAdd1 = "Acme Ltd", LastUpdate = TestHost.At(0) });
            TestHost.SyncContacts(_dao);
            var company = CompanyOf(InfoFlo("A1"));

            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "John Smith", ClientStatus = "Active", ClientAdd1 = "Acme Inc", LastUpdate = TestHost.At(1) });
            TestHost.SyncContacts(_dao);
            var renamed = CompanyOf(InfoFlo("A1"));
            // Renaming keeps the same company id, so the linked company is edited in place.
            Assert.Equal((company.Company.Id, "Acme Inc"), (renamed.Company.Id, renamed.Company.CompanyName));

            // A whitespace-only company name counts as blank: the link is removed while the
            // company row itself stays in the store.
            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "John Smith", ClientStatus = "Active", ClientAdd1 = " ", LastUpdate = TestHost.At(2) });
            TestHost.SyncContacts(_dao);
            Assert.Null(CompanyOf(InfoFlo("A1")));
            Assert.Single(MemoryStore.Rows<CompanyLong>());
        }

        [Fact]
        public void ContactThatBecomesAClientIsFiledInTheMainCategoryAndSharedWithItsUsers()
        {
            var colleague = Guid.NewGuid();
            // Registers the main category with the colleague attached, so filing a contact into it
            // should share the contact with that user.
            TestHost.AddCategory(TestHost.MainCategoryId, null, colleague);
            _dao.Replicate(new AlranorContact { Id = "A2", ClientName = "Jane Doe", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            TestHost.SyncContacts(_dao);
            // An Active contact without a project is not filed anywhere.
            Assert.Empty(InfoFlo("A2").BusinessEntities);

            // The status change plus a project is what moves the contact into the main category;
            // the newer LastUpdate makes the run treat the row as changed.
            _dao.Replicate(new AlranorContact { Id = "A2", ClientName = "Jane Doe", ClientStatus = "Client", LastUpdate = TestHost.At(1) });
            AddProjectFor("A2");
            TestHost.SyncContacts(_dao);

            var jane = InfoFlo("A2");
            Assert.Equal(new Entity(EntityType.Category, TestHost.MainCategoryId), Assert.Single(jane.BusinessEntities));
            Assert.Equal(colleague, Assert.Single(jane.SharedToUsers));
        }

        [Fact]
        public void UpdateCopiesTheNamesToTheContactsLinkedThroughItsSystemId()
        {
            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "John Smith", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            TestHost.SyncContacts(_dao);
            var systemId = Guid.NewGuid();
            // Pairs the synced contact's id with a new system id in the store's Guid rows, then
            // links a separate contact to that system id by a Helped relation; the update is
            // expected to follow that relation and rename the linked copy too.
            MemoryStore.Rows<Guid>()[InfoFlo("A1").Contact.Id] = systemId;
            var copy = new ContactLong { Contact = new PELDEBEX.ServerCluster.Entity.Contact { FirstName = "John", LastName = "Smith", OwnerId = Guid.NewGuid() } };
            ContactOps.Insert(null, copy);
            EntityRelationOps.Insert(null, EntityType.Contact, systemId, EntityType.Contact, copy.Contact.Id, EntityRelationType.Helped);

            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "Johnny Smith", ClientStatus = "Active", LastUpdate = TestHost.At(1) });
            TestHost.SyncContacts(_dao);

            Assert.Equal("Johnny", ContactOps.Read(null, copy.Contact.Id).Contact.FirstName);
        }

        [Fact]
        public void ExcludedOrVanishedAlranorContactsAreLeftAlone()
        {
            // The exclusion row for this user and A1 keeps A1 from ever being created.
            MemoryStore.Table<AlranorSyncExclusion>(typeof(AlranorContactSyncAlranorExclusionOps)).Add(new AlranorSyncExclusion { UserId = TestHost.UserId, AlranorId = "A1" });
            _dao.Replicate(new AlranorContact { Id = "A1", ClientName = "John Smith", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            _dao.Replicate(new AlranorContact { Id = "A2", ClientName = "Jane Doe", ClientStatus = "Active", LastUpdate = TestHost.At(0) });
            TestHost.SyncContacts(_dao);
            Assert.Null(InfoFlo("A1"));

            // With status Former and no project, A2 drops out of the rows LoadAll returns; the
            // contact already in InfoFlo is left unchanged rather than removed.
            _dao.Replicate(new AlranorContact { Id = "A2", ClientName = "Jane Doe", ClientStatus = "Former", LastUpdate = TestHost.At(1) });
            TestHost.SyncContacts(_dao);
            Assert.Equal("Jane", InfoFlo("A2").Contact.FirstName);
        }

        /// <summary>
        /// A leading prefix is recognised regardless of case and its trailing dot is dropped; two
        /// remaining words split into first and last name, while three or more go whole into
        /// FirstName with no LastName.
        /// </summary>
        [Theory]
        [InlineData("Mr John Smith", "Mr", "John", "Smith")]
        [InlineData("mrs. Anna Maria Smith", "Mrs", "Anna Maria Smith", null)]
        [InlineData("John Smith", null, "John", "Smith")]
        [InlineData("John Paul Smith", null, "John Paul Smith", null)]
        public void NameIsSplitIntoPrefixFirstAndLastName(string name, string prefix, string firstName, string lastName)
        {
            var contact = AlranorContactSyncUtils.AlranorContactToContact(new AlranorContact { Id = "A1", ClientName = name }, TestHost.UserId).Contact;

            Assert.Equal((prefix, firstName, lastName), (contact.Prefix, contact.FirstName, contact.LastName));
        }

        /// <summary>
        /// Dashed, dotted and bare ten-digit forms, with an optional x extension, are split; a form
        /// with spaces inside is kept whole in LocalNumber with no area code.
        /// </summary>
        [Theory]
        [InlineData("250-415-5550x12", "250", "4155550", "12")]
        [InlineData("(250) 415 5550", null, "(250) 415 5550", null)]
        [InlineData("250.415.5550", "250", "4155550", null)]
        [InlineData("2504155550", "250", "4155550", null)]
        public void PhoneNumberIsParsedOnlyWhenItMatchesAPattern(string text, string areaCode, string localNumber, string extension)
        {
            var phone = AlranorContactSyncUtils.ParsePhoneNumber(text);

            Assert.Equal((areaCode, localNumber, extension), (phone.AreaCode, phone.LocalNumber, phone.Extension));
        }

        [Fact]
        public void FirstEntryOfEachKindIsDefaultAndAnUpdateRepairsALostDefault()
        {
            // ClientAdd1 holds the company, so leaving it empty makes both addresses come from
            // ClientAdd2 and ClientAdd3; with ClientEmail unset, the two emails come from
            // ClientEmail2 and ClientEmail3, and the phones are the business line and the fax.
            var alranor = new AlranorContact
            {
                Id = "A1", ClientName = "Jane Doe", ClientAdd2 = "1 Main St", ClientAdd3 = "2 Side St", ClientEmail2 = "b@x.test", ClientEmail3 = "c@x.test",
                ClientBusPhone1 = "2504155550", ClientFax = "2504155551"
            };
            var contact = AlranorContactSyncUtils.AlranorContactToContact(alranor, TestHost.UserId);
            Assert.Equal(new[] { true, false }, contact.PostAddresses.Select(a => a.IsDefault));
            Assert.Equal(new[] { true, false }, contact.EmailAddresses.Select(e => e.IsDefault));
            Assert.Equal(new[] { true, false }, contact.PhoneNumbers.Select(p => p.IsDefault));

            // Dropping each default entry leaves only the former second one, which the update must
            // then mark as default; the remaining phone is the fax, labelled Business Fax.
            alranor.ClientAdd2 = null;
            alranor.ClientEmail2 = null;
            alranor.ClientBusPhone1 = null;
            AlranorContactSyncUtils.UpdateInfoFloContact(alranor, contact);

            Assert.Equal(("2 Side St", true), (contact.PostAddresses.Single().Street1, contact.PostAddresses.Single().IsDefault));
            Assert.Equal(("c@x.test", true), (contact.EmailAddresses.Single().Email, contact.EmailAddresses.Single().IsDefault));
            Assert.Equal(("Business Fax", true), (contact.PhoneNumbers.Single().Label, contact.PhoneNumbers.Single().IsDefault));
        }
    }
}
