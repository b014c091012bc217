// Stand-in for the server cluster's object model (PELDEBEX.ServerCluster.*): the CRM records,
// their long forms and owner views, with only the members this module reads or writes.
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Entity.Constant;
using PELDEBEX.ServerCluster.Extension;
using PELDEBEX.ServerCluster.IM;
using PELDEBEX.ServerCluster.MetaData;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Object
{
    public enum EntityType
    {
        User,
        Contact,
        Company,
        Category,
        Project
    }

    /// <summary>
    /// A reference to a stored object; two references are equal when type and id are.
    /// </summary>
    public class Entity
    {
        public Entity()
        {
        }

        public Entity(EntityType entityType, Guid id)
        {
            EntityType = entityType;
            Id = id;
        }

        public EntityType EntityType { get; set; }

        public Guid Id { get; set; }

        public override bool Equals(object obj) => obj is Entity other && other.EntityType == EntityType && other.Id == Id;

        public override int GetHashCode() => Id.GetHashCode() ^ (int)EntityType;
    }
}

namespace PELDEBEX.ServerCluster.Entity
{
    /// <summary>
    /// What the store keeps for every record: its id, owner and last write time (UTC).
    /// </summary>
    public abstract class StoredObject
    {
        public Guid Id { get; set; }

        public Guid OwnerId { get; set; }

        public DateTime ModifiedOn { get; set; }
    }

    public class Contact : StoredObject
    {
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string JobTitle { get; set; }
        public string Comment { get; set; }

        public override string ToString() => string.Join(" ", new[] { Prefix, FirstName, MiddleName, LastName }.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    public class Company : StoredObject
    {
        public string CompanyName { get; set; }
    }

    [Flags]
    public enum ItemPanel : byte
    {
        None = 0
    }

    public class Project : StoredObject
    {
        public string Name { get; set; }
        public string TicketId { get; set; }
        public Guid TypeId { get; set; }
        public Guid Status { get; set; }
        public float PercentComplete { get; set; }
        public bool AllowEditAll { get; set; }
        public bool AllowEditStatus { get; set; }
        public bool AllowEditPercentComplete { get; set; }
        public ItemPanel AllowItemPanels { get; set; }
    }

    public class ProjectShort
    {
        public Guid Id { get; set; }
        public Guid OwnerId { get; set; }
        public string Name { get; set; }
    }

    public class CategoryLong
    {
        public Category Category { get; set; }

        public IList<Guid> SharedToUsers { get; set; } = new List<Guid>();
    }
}

namespace PELDEBEX.ServerCluster.Entity.Constant
{
    public class Category : StoredObject
    {
        public string Name { get; set; }

        public Guid ParentId { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Property
{
    public class PostAddress
    {
        public PostAddress()
        {
        }

        public PostAddress(bool isDefault, string label, string street1, string street2, string street3, string street4, string city, string region, string country, string zip)
        {
            IsDefault = isDefault;
            Label = label;
            Street1 = street1;
            Street2 = street2;
            Street3 = street3;
            Street4 = street4;
            City = city;
            Region = region;
            Country = country;
            Zip = zip;
        }

        public Guid Id { get; set; }
        public bool IsDefault { get; set; }
        public string Label { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string Street3 { get; set; }
        public string Street4 { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string Country { get; set; }
        public string Zip { get; set; }

        public string FullAddress => string.Join(", ", new[] { Street1, Street2, Street3, Street4, City, Region, Zip, Country }.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    public class EmailAddress
    {
        public string Label { get; set; }
        public string Email { get; set; }
        public bool IsDefault { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumber()
        {
        }

        public PhoneNumber(string countryCode, string areaCode, string localNumber, string extension, string label, bool isDefault)
        {
            CountryCode = countryCode;
            AreaCode = areaCode;
            LocalNumber = localNumber;
            Extension = extension;
            Label = label;
            IsDefault = isDefault;
        }

        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public string LocalNumber { get; set; }
        public string Extension { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
        public bool IsSupportSMS { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.IM
{
    public class IMAccount
    {
        public Guid EntityId { get; set; }
        public EntityType EntityType { get; set; }
        public string Facebook { get; set; }
        public string LinkedIn { get; set; }
        public string Skype { get; set; }
        public string Twitter { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.MetaData
{
    /// <summary>
    /// A custom field defined for contacts; its Name is the key of its value in the extension.
    /// </summary>
    public class ContactMeta
    {
        public string Name { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// Custom field values of a record, by field name.
    /// </summary>
    public class ObjectExtension
    {
        public IDictionary<string, object> Extensions { get; set; } = new Dictionary<string, object>();
    }

    public class ContactExtension : ObjectExtension
    {
    }

    public class ProjectExtension : ObjectExtension
    {
    }
}

namespace PELDEBEX.ServerCluster.Model
{
    /// <summary>
    /// The default email and post address and the IM handles of a contact or company, as its owner
    /// sees them.
    /// </summary>
    public abstract class OwnerView
    {
        public string EmailAddress { get; set; }
        public string Label { get; set; }
        public string FullAddress { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string Street3 { get; set; }
        public string Street4 { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public bool IsDefault { get; set; }
        public Guid PostAddressId { get; set; }
        public string Skype { get; set; }
        public string Twitter { get; set; }
        public string Facebook { get; set; }
        public string LinkedIn { get; set; }
    }

    public class ContactOwner : OwnerView
    {
        public ContactOwner(Contact contact)
        {
            ContactId = contact.Id;
        }

        public Guid ContactId { get; set; }

        /// <summary>
        /// The shared system contact this one is a copy of; Guid.Empty for none.
        /// </summary>
        public Guid ContactSystemId { get; set; }
    }

    public class CompanyOwner : OwnerView
    {
        public CompanyOwner(Company company)
        {
            CompanyId = company.Id;
            CompanyName = company.CompanyName;
        }

        public Guid CompanyId { get; set; }

        public string CompanyName { get; set; }

        public Guid CompanySystemId { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Client
{
    /// <summary>
    /// What a contact and a company have in common in their long form. A read from the store fills
    /// BusinessEntities with the related entities and SharedToUsers with the users its shares give.
    /// </summary>
    public abstract class EntityLong
    {
        public PELDEBEX.ServerCluster.Object.Entity OwnerEntity { get; set; }
        public IList<PELDEBEX.ServerCluster.Object.Entity> BusinessEntities { get; set; } = new List<PELDEBEX.ServerCluster.Object.Entity>();
        public IList<Guid> SharedToUsers { get; set; } = new List<Guid>();
        public IList<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();
        public IList<PostAddress> PostAddresses { get; set; } = new List<PostAddress>();
        public IMAccount IMAccount { get; set; }

        internal static T Read<T>(Guid id, EntityType type) where T : EntityLong
        {
            T row = MemoryStore.Read<T>(id);
            if (row != null)
            {
                row.BusinessEntities = EntityRelationOps.Related(type, id).ToList();
                row.SharedToUsers = ContactSharingOps.SharedUsers(id);
            }
            return row;
        }
    }

    public class ContactLong : EntityLong
    {
        public Contact Contact { get; set; }
        public ContactExtension Extension { get; set; }
        public IList<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
        public IList<ContactMeta> ContactMetas { get; set; } = new List<ContactMeta>();
    }

    public class CompanyLong : EntityLong
    {
        public Company Company { get; set; }
    }

    public class ProjectLong
    {
        public Project Project { get; set; }
        public ObjectExtension Extension { get; set; }
        public PELDEBEX.ServerCluster.Object.Entity OwnerEntity { get; set; }
        public IList<PELDEBEX.ServerCluster.Object.Entity> MemberEntities { get; set; } = new List<PELDEBEX.ServerCluster.Object.Entity>();
    }

    public class ProjectParticipant
    {
        public ProjectParticipant(Guid projectId, PELDEBEX.ServerCluster.Object.Entity entity, Guid userId)
        {
            ProjectId = projectId;
            Entity = entity;
            UserId = userId;
        }

        public Guid ProjectId { get; }
        public PELDEBEX.ServerCluster.Object.Entity Entity { get; }
        public Guid UserId { get; }
    }
}
