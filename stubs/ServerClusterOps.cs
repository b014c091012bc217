// Stand-in for the server cluster's Ops and services over the in-memory CRM store (MemoryStore):
// contacts, companies, categories, shares, relations and projects, with only the members this
// module and its host call. Relations keep their type, but lookups do not match on it: the module
// names one category link Categories, Related and Member in different places.
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Entity.Constant;
using PELDEBEX.ServerCluster.Model;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;

namespace PELDEBEX.ServerCluster.Relation
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;

    public enum EntityRelationType
    {
        Related,
        Categories,
        Member,
        Helped,
        Contact
    }

    public class EntityRelation
    {
        public EntityRelation(EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType)
        {
            LeftType = leftType;
            LeftId = leftId;
            RightType = rightType;
            RightId = rightId;
            RelationType = relationType;
        }

        public EntityType LeftType { get; }
        public Guid LeftId { get; }
        public EntityType RightType { get; }
        public Guid RightId { get; }
        public EntityRelationType RelationType { get; }

        internal bool Joins(EntityType leftType, Guid leftId, EntityType rightType, Guid rightId) =>
            LeftType == leftType && LeftId == leftId && RightType == rightType && RightId == rightId
            || LeftType == rightType && LeftId == rightId && RightType == leftType && RightId == leftId;
    }

    public static class EntityRelationOps
    {
        private static List<EntityRelation> Relations => MemoryStore.Table<EntityRelation>();

        public static void Insert(Access access, EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType) =>
            Relations.Add(new EntityRelation(leftType, leftId, rightType, rightId, relationType));

        public static void Delete(Access access, EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType) =>
            Relations.RemoveAll(r => r.Joins(leftType, leftId, rightType, rightId));

        public static bool Contains(Access access, EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType) =>
            Relations.Exists(r => r.Joins(leftType, leftId, rightType, rightId));

        public static IList<Entity> LoadAllEntities(Access access, EntityType entityType, Guid id, EntityRelationType relationType) => Related(entityType, id).ToList();

        public static IList<Guid> LoadAllIds(Access access, EntityType entityType, Guid id, EntityType relatedType, EntityRelationType relationType) =>
            Related(entityType, id).Where(e => e.EntityType == relatedType).Select(e => e.Id).ToList();

        /// <summary>
        /// The entities on the other side of every relation of the given one, each once.
        /// </summary>
        internal static IEnumerable<Entity> Related(EntityType entityType, Guid id) =>
            Relations.Where(r => r.LeftType == entityType && r.LeftId == id).Select(r => new Entity(r.RightType, r.RightId))
                .Concat(Relations.Where(r => r.RightType == entityType && r.RightId == id).Select(r => new Entity(r.LeftType, r.LeftId)))
                .Distinct();
    }
}

namespace PELDEBEX.ServerCluster.Client
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;

    public static class ContactOps
    {
        public static Guid Insert(Access access, ContactLong contactLong)
        {
            contactLong.Contact.Id = Guid.NewGuid();
            Update(access, contactLong);
            return contactLong.Contact.Id;
        }

        public static ContactLong Read(Access access, Guid contactId) => EntityLong.Read<ContactLong>(contactId, EntityType.Contact);

        public static void Update(Access access, ContactLong contactLong) =>
            MemoryStore.Save(contactLong, contactLong.Contact, EntityType.Contact, contactLong.BusinessEntities);
    }

    public static class CompanyOps
    {
        public static Guid Insert(Access access, CompanyLong companyLong)
        {
            companyLong.Company.Id = Guid.NewGuid();
            Update(access, companyLong);
            return companyLong.Company.Id;
        }

        public static CompanyLong Read(Access access, Guid companyId) => EntityLong.Read<CompanyLong>(companyId, EntityType.Company);

        public static void Update(Access access, CompanyLong companyLong) =>
            MemoryStore.Save(companyLong, companyLong.Company, EntityType.Company, companyLong.BusinessEntities);
    }

    public interface IEntityRelationService
    {
        void Insert(EntityRelation entityRelation, Guid userId);

        void Delete(EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType, Guid userId);
    }

    public class EntityRelationService : IEntityRelationService
    {
        public void Insert(EntityRelation entityRelation, Guid userId) =>
            EntityRelationOps.Insert(null, entityRelation.LeftType, entityRelation.LeftId, entityRelation.RightType, entityRelation.RightId, entityRelation.RelationType);

        public void Delete(EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType, Guid userId) =>
            EntityRelationOps.Delete(null, leftType, leftId, rightType, rightId, relationType);
    }

    public interface IProjectService
    {
        ProjectLong Save(ProjectLong projectLong, bool withMembers, bool sendMessages);

        void Update(ProjectLong projectLong);

        void InsertParticipants(Project project, IList<ProjectParticipant> participants);

        void RemoveParticipants(Project project, IList<ProjectParticipant> participants);
    }

    public class ProjectService : IProjectService
    {
        /// <summary>
        /// Inserts the project under a new id, relating its MemberEntities when withMembers is set.
        /// The stand-in sends no messages.
        /// </summary>
        public ProjectLong Save(ProjectLong projectLong, bool withMembers, bool sendMessages)
        {
            projectLong.Project.Id = Guid.NewGuid();
            MemoryStore.Save(projectLong, projectLong.Project, EntityType.Project, withMembers ? projectLong.MemberEntities : new List<Entity>());
            return projectLong;
        }

        public void Update(ProjectLong projectLong) => MemoryStore.Save(projectLong, projectLong.Project, EntityType.Project, new List<Entity>());

        public void InsertParticipants(Project project, IList<ProjectParticipant> participants)
        {
            foreach (var participant in participants)
            {
                EntityRelationOps.Insert(null, EntityType.Project, project.Id, participant.Entity.EntityType, participant.Entity.Id, EntityRelationType.Member);
            }
        }

        public void RemoveParticipants(Project project, IList<ProjectParticipant> participants)
        {
            foreach (var participant in participants)
            {
                EntityRelationOps.Delete(null, EntityType.Project, project.Id, participant.Entity.EntityType, participant.Entity.Id, EntityRelationType.Member);
            }
        }
    }
}

namespace PELDEBEX.ServerCluster.Entity
{
    /// <summary>
    /// Owner views of stored contacts.
    /// </summary>
    public static class ContactOps
    {
        public static ContactOwner ContactFromContactId(Access access, Guid contactId)
        {
            var contact = MemoryStore.Rows<ContactLong>()[contactId].Contact;
            return new ContactOwner(contact) { ContactSystemId = SystemId(contactId) };
        }

        /// <summary>
        /// The owner and the users the contact is shared with.
        /// </summary>
        public static IList<Guid> GetRelatedUserId(Access access, Guid contactId) =>
            new[] { MemoryStore.Rows<ContactLong>()[contactId].Contact.OwnerId }.Concat(ContactSharingOps.SharedUsers(contactId)).Distinct().ToList();

        /// <summary>
        /// The system id the store holds for a contact or company, kept in Rows&lt;Guid&gt;; Guid.Empty
        /// when it holds none.
        /// </summary>
        internal static Guid SystemId(Guid id) => MemoryStore.Rows<Guid>().TryGetValue(id, out Guid systemId) ? systemId : Guid.Empty;
    }

    /// <summary>
    /// Owner views of stored companies.
    /// </summary>
    public static class CompanyOps
    {
        public static CompanyOwner CompanyFromCompanyId(Access access, Guid companyId) =>
            new CompanyOwner(MemoryStore.Rows<CompanyLong>()[companyId].Company) { CompanySystemId = ContactOps.SystemId(companyId) };

        public static IList<Guid> GetRelatedUserId(Access access, Guid companyId) =>
            new[] { MemoryStore.Rows<CompanyLong>()[companyId].Company.OwnerId }.Concat(ContactSharingOps.SharedUsers(companyId)).Distinct().ToList();

        /// <summary>
        /// The companies related to the contact that the user owns or is shared.
        /// </summary>
        public static IList<Guid> LoadAllRelatedCompanyIds(Access access, Guid userId, Guid contactId) =>
            EntityRelationOps.LoadAllIds(access, EntityType.Contact, contactId, EntityType.Company, EntityRelationType.Related)
                .Where(id => GetRelatedUserId(access, id).Contains(userId)).ToList();
    }

    public static class CategoryOps
    {
        public static CategoryLong Read(Access access, Guid categoryId) => MemoryStore.Read<CategoryLong>(categoryId);

        public static IList<Category> LoadAllFromParentId(Access access, Guid parentId) =>
            MemoryStore.Rows<CategoryLong>().Values.Where(c => c.Category.ParentId == parentId).Select(c => MemoryStore.Copy(c.Category)).ToList();
    }

    /// <summary>
    /// A user's view of a contact that a category gives.
    /// </summary>
    public class ContactShare
    {
        public Guid UserId { get; set; }
        public Guid CategoryId { get; set; }
        public Guid ContactId { get; set; }
    }

    public static class ContactSharingOps
    {
        private static List<ContactShare> Shares => MemoryStore.Table<ContactShare>();

        public static void InsertShare(Access access, Guid userId, Guid categoryId, Guid contactId) =>
            Shares.Add(new ContactShare { UserId = userId, CategoryId = categoryId, ContactId = contactId });

        public static void RemoveShare(Access access, Guid categoryId, Guid contactId) =>
            Shares.RemoveAll(s => s.CategoryId == categoryId && s.ContactId == contactId);

        internal static IList<Guid> SharedUsers(Guid id) => Shares.Where(s => s.ContactId == id).Select(s => s.UserId).Distinct().ToList();
    }

    public static class ProjectOps
    {
        public static ProjectLong Read(Access access, Guid projectId) => MemoryStore.Read<ProjectLong>(projectId);

        public static ProjectShort ProjectFromTicketId(Access access, string ticketId) =>
            MemoryStore.Rows<ProjectLong>().Values.Where(p => p.Project.TicketId == ticketId)
                .Select(p => new ProjectShort { Id = p.Project.Id, OwnerId = p.Project.OwnerId, Name = p.Project.Name }).FirstOrDefault();
    }
}

namespace PELDEBEX.ServerCluster.Module
{
    public enum SyncMode
    {
        OneWayFromExternal
    }

    public class ProjectType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public enum ProjectPropertyType
    {
        Height,
        State
    }

    /// <summary>
    /// A value a project property such as its state can take.
    /// </summary>
    public class ProjectProperty
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ProjectPropertyType PropertyType { get; set; }
    }

    public interface IProjectTypeService
    {
        IList<ProjectType> LoadAll();
    }

    public class ProjectTypeService : IProjectTypeService
    {
        public IList<ProjectType> LoadAll() => EntityDao<ProjectType>.LoadAll(null, 0);
    }
}

namespace PELDEBEX.ServerCluster.License
{
    public enum ClientFeatureType
    {
        EnableAlranorSync
    }

    public class ClientLicense
    {
        public IList<ClientFeatureType> ClientFeatureTypes { get; set; } = new List<ClientFeatureType>();
    }

    public class UserLicense
    {
        public ClientLicense ClientLicense { get; set; }
    }

    public interface IUserLicenseService
    {
        UserLicense LoadByUserId(Guid userId);
    }

    /// <summary>
    /// Stand-in for the licence server: it always answers that the user has no licence.
    /// </summary>
    public class UserLicenseService : IUserLicenseService
    {
        public UserLicense LoadByUserId(Guid userId) => null;
    }
}
