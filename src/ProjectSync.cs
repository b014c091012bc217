/*
 * Synchronizes projects from an external listing (read through IAlranorProjectDao) into InfoFlo
 * CRM projects for one user, by overriding the steps of the AlranorSync base class. LoadConfig has
 * to run before the add and update paths: it stores the config and user id and caches project
 * types, State properties and the user's root categories by name. A project's FileNo is looked up
 * in that category map to choose its category. Header pairs link an InfoFlo project id to a
 * listing id with two sync timestamps; they are loaded for the base class and written back through
 * InsertOrUpdateAlranorProjectHeader. Adding or updating a project also resolves its client
 * contact, moves that contact from the main to the secondary category when needed, links the
 * contact and its companies, and adjusts category relations, while a listing-side delete only
 * marks the InfoFlo project 100 percent complete.
 */
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Entity.Constant;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Sync;
using SyncConfig = PELDEBEX.ServerCluster.Sync.SyncConfig;
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;
    using ContactOps = PELDEBEX.ServerCluster.Client.ContactOps;
    /// <summary>
    /// The generic arguments fix the listing header, InfoFlo header, listing item and InfoFlo item
    /// types that the overrides below exchange with the base class.
    /// </summary>
    public class ProjectSync : AlranorSync<AlranorProjectHeader, AlranorProjectHeaderLong, AlranorProjectItem, ProjectSyncItem>
    {
        /// <summary>
        /// Set once by the static constructor at the end of the class and shared by every instance.
        /// </summary>
        private static readonly ILogger Logger;
        private readonly IAlranorProjectDao _alranorProjectDao;
        private readonly Guid _mainCategoryId;
        private readonly Guid _secondaryCategoryId;
        private readonly IEntityRelationService _entityRelationService;
        private readonly IProjectService _projectService;
        private readonly IProjectTypeService _projectTypeService;
        /// <summary>
        /// Stays null until LoadConfig runs; the add and update paths pass it, with
        /// _projectProperties, to the mapping helpers.
        /// </summary>
        private IList<ProjectType> _projectTypes;
        private IList<ProjectProperty> _projectProperties;
        /// <summary>
        /// Keys are names of root categories owned by _userId, matched against the trimmed FileNo
        /// with the default case-sensitive string comparison.
        /// </summary>
        private readonly IDictionary<string, Guid> _categoryIdsByName;
        /// <summary>
        /// Guid.Empty until LoadConfig runs; it scopes every header, exclusion, contact and
        /// category lookup.
        /// </summary>
        private Guid _userId;
        public ProjectSync(
            IAlranorProjectDao alranorProjectDao,
            Guid mainCategoryId,
            Guid secondaryCategoryId,
            IEntityRelationService entityRelationService,
            IProjectService projectService,
            IProjectTypeService projectTypeService)
        {
            _categoryIdsByName = new Dictionary<string, Guid>();
            _alranorProjectDao = alranorProjectDao;
            _mainCategoryId = mainCategoryId;
            _secondaryCategoryId = secondaryCategoryId;
            _entityRelationService = entityRelationService;
            _projectService = projectService;
            _projectTypeService = projectTypeService;
        }
        /// <summary>
        /// Fills the caches the add and update paths read. The category map is never cleared, so a
        /// second call overwrites names that are seen again but keeps entries for categories that
        /// have disappeared.
        /// </summary>
        public void LoadConfig(SyncConfig config, Guid userId)
        {
            SyncConfig = config;
            _userId = userId;
            using Access access = Access.NewAccess("LoadConfig");
            _projectTypes = _projectTypeService.LoadAll();
            // Only properties of the State type are passed on to the project mapping.
            _projectProperties = EntityDao<ProjectProperty>.LoadAll(access, 120).Where(p => p.PropertyType == ProjectPropertyType.State).ToList();
            IList<Category> categories = CategoryOps.LoadAllFromParentId(access, Constants.RootCategoryId);
            foreach (Category category in categories)
            {
                // Only non-blank names owned by the sync user are stored, and the name is stored
                // untrimmed. A category named " A12" therefore never matches FileNo "A12", because
                // the lookup key is trimmed. With duplicate names, the later category overwrites
                // the earlier one.
                if (category.OwnerId == _userId && !string.IsNullOrWhiteSpace(category.Name))
                {
                    _categoryIdsByName[category.Name] = category.Id;
                }
            }
        }

        /// <summary>
        /// Builds a one-line description of a listing header for log text; a null header gives an
        /// empty string, so the error messages that call it can still be built.
        /// </summary>
        protected override string GetHeaderSrcLog(AlranorProjectHeader header)
        {
            if (header == null)
            {
                return "";
            }
            return $"{GetIdLog(header.AlranorId)}, {header.Id}, {header.LastModified}" + $" last sync {header.LastSync},  {(header.IsDeleted ? "deleted" : "not deleted")}";
        }
        /// <summary>
        /// The four name overrides return fixed labels to the base class and hold no logic.
        /// </summary>
        protected override string GetSrcName()
        {
            return "clipped";
        }
        protected override string GetDestName()
        {
            return "InfoFlo";
        }
        protected override string GetEntityName()
        {
            return "CRM Project";
        }
        protected override string GetEntityNamePlural()
        {
            return "CRM Projects";
        }
        /// <summary>
        /// InfoFlo headers are loaded first and indexed by listing id. Each listing project then
        /// becomes a header whose LastSync is taken from the paired InfoFlo header's
        /// LastSyncExternal. A failure in either phase is logged and rethrown, so the caller never
        /// receives partly built lists.
        /// </summary>
        protected override void GetAlranorAndInfoFloHeaders(out IList<AlranorProjectHeader> alranorItemHeaders, out IList<AlranorProjectHeaderLong> projectHeaders)
        {
            Dictionary<string, AlranorProjectHeaderLong> headersByAlranorId;
            try
            {
                using (Access access = Access.NewAccess("GetAlranorAndInfoFloHeaders"))
                {
                    // The access is disposed right after loading; the index is built from the
                    // in-memory list.
                    projectHeaders = AlranorProjectHeaderOps.LoadAll(access, _userId);
                }
                headersByAlranorId = new Dictionary<string, AlranorProjectHeaderLong>();
                foreach (AlranorProjectHeaderLong projectHeader in projectHeaders)
                {
                    // Headers with no listing-side id are skipped, and for duplicate AlranorIds the
                    // first header is kept.
                    if (!string.IsNullOrEmpty(projectHeader.AlranorId) && !headersByAlranorId.ContainsKey(projectHeader.AlranorId))
                    {
                        headersByAlranorId.Add(projectHeader.AlranorId, projectHeader);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading Alranor and InfoFlo project headers");
                throw;
            }
            alranorItemHeaders = new List<AlranorProjectHeader>();
            try
            {
                IList<AlranorProjectShort> projectShorts = _alranorProjectDao.LoadAll();
                foreach (AlranorProjectShort projectShort in projectShorts)
                {
                    AlranorProjectHeader alranorProjectHeader = new AlranorProjectHeader
                    {
                        Id = projectShort.Id,
                        LastModified = (projectShort.LastUpdate ?? SqlDateTime.MinValue.Value)
                    };
                    // A listing project without a stored pair keeps LastSync unset.
                    if (headersByAlranorId.TryGetValue(alranorProjectHeader.Id, out var header))
                    {
                        alranorProjectHeader.LastSync = header.LastSyncExternal;
                    }
                    alranorItemHeaders.Add(alranorProjectHeader);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading Alranor project headers");
                throw;
            }
        }
        /// <summary>
        /// Loads the InfoFlo exclusions and then the listing exclusions for the user, each in its
        /// own access. Either failure is logged and rethrown, and the second load is then never
        /// attempted.
        /// </summary>
        protected override void GetAlranorAndInfoFloExclusionLists(out IList<AlranorSyncExclusion> exclusionSrcList, out IList<ObjectSyncExclusion> exclusionDestList)
        {
            exclusionDestList = new List<ObjectSyncExclusion>();
            try
            {
                using Access access = Access.NewAccess("GetAlranorAndInfoFloExclusionLists");
                exclusionDestList = AlranorProjectSyncExclusionOps.LoadAll(access, _userId);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading project sync exclusions");
                throw;
            }
            exclusionSrcList = new List<AlranorSyncExclusion>();
            try
            {
                using Access access = Access.NewAccess("GetAlranorAndInfoFloExclusionLists");
                exclusionSrcList = AlranorProjectSyncAlranorExclusionOps.LoadAll(access, _userId);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading project sync alranor exclusions");
                throw;
            }
        }
        /// <summary>
        /// Records the pair after a listing item has been created from an InfoFlo project. The
        /// stored LastSync takes the InfoFlo header's LastModified and LastSyncExternal takes the
        /// item's LastModified. The returned listing header has LastModified and LastSync both
        /// equal to the item's LastModified.
        /// </summary>
        protected override AlranorProjectHeader AddAlranorHeader(AlranorProjectItem entitySrc, AlranorProjectHeaderLong projectHeader)
        {
            InsertOrUpdateAlranorProjectHeader(projectHeader.Id, entitySrc.Id, projectHeader.LastModified, entitySrc.LastModified);
            return new AlranorProjectHeader
            {
                Id = entitySrc.Id,
                LastModified = entitySrc.LastModified,
                LastSync = entitySrc.LastModified
            };
        }
        /// <summary>
        /// Pairs a newly created InfoFlo project with its listing id. The project's ModifiedOn
        /// becomes LastSync and the listing header's LastModified becomes LastSyncExternal. Project
        /// is non-null here because AddAlranorEntityToInfoFlo returns null instead of an item
        /// without a saved project.
        /// </summary>
        protected override AlranorProjectHeaderLong AddInfoFloHeader(ProjectSyncItem entityDest, AlranorProjectHeader alranorHeader)
        {
            return InsertOrUpdateAlranorProjectHeader(entityDest.Id, alranorHeader.Id, entityDest.ProjectLong.Project.ModifiedOn, alranorHeader.LastModified);
        }
        /// <summary>
        /// Runs after the listing item was written. For example, with headerDest.LastModified 10:00
        /// and lastModified 10:05, the stored LastSync is 10:00 and LastSyncExternal is 10:05. The
        /// copy into LastSyncExternal reads headerSrc.LastSync, so it must follow the line that
        /// sets it.
        /// </summary>
        protected override void UpdateAlranorHeader(AlranorProjectHeader headerSrc, AlranorProjectHeaderLong headerDest, DateTime lastModified)
        {
            headerSrc.LastModified = lastModified;
            headerDest.LastSync = headerDest.LastModified;
            headerSrc.LastSync = lastModified;
            headerDest.LastSyncExternal = headerSrc.LastSync;
            InsertOrUpdateAlranorProjectHeader(headerDest.Id, headerSrc.Id, headerDest.LastSync, headerDest.LastSyncExternal);
        }
        /// <summary>
        /// Mirrors UpdateAlranorHeader after an InfoFlo write. The InfoFlo side takes lastModified
        /// as both LastModified and LastSync. LastSyncExternal copies the listing header's
        /// LastModified through headerSrc.LastSync, so that assignment must come first.
        /// </summary>
        protected override void UpdateInfoFloHeader(AlranorProjectHeaderLong headerDest, AlranorProjectHeader headerSrc, DateTime lastModified)
        {
            headerDest.LastModified = lastModified;
            headerSrc.LastSync = headerSrc.LastModified;
            headerDest.LastSync = lastModified;
            headerDest.LastSyncExternal = headerSrc.LastSync;
            // Rebinding AlranorId here keeps the stored pairing in step with the listing item just
            // written.
            headerDest.AlranorId = headerSrc.Id;
            InsertOrUpdateAlranorProjectHeader(headerDest.Id, headerDest.AlranorId, headerDest.LastSync, headerDest.LastSyncExternal);
        }
        /// <summary>
        /// Both header delete hooks leave the stored pair untouched.
        /// </summary>
        protected override void DeleteAlranorHeader(AlranorProjectHeader headerSrc)
        {
        }
        protected override void DeleteInfoFloHeader(AlranorProjectHeaderLong headerDest)
        {
        }
        /// <summary>
        /// Upsert keyed by InfoFlo project id and user. An existing row gets its listing id and
        /// both timestamps overwritten; otherwise a new row is built with those values. The object
        /// passed to SaveOrUpdate is returned, so the caller holds exactly what was saved.
        /// </summary>
        private AlranorProjectHeaderLong InsertOrUpdateAlranorProjectHeader(Guid infoFloId, string alranorId, DateTime lastSync, DateTime lastSyncExternal)
        {
            Logger.LogDebug("InsertOrUpdateAlranorProjectHeader(infoFloId = {0}, alranorId = {1}, lastSync = {2}, lastSyncExternal = {3})", GetIdLog(infoFloId), GetIdLog(alranorId), lastSync, lastSyncExternal);
            using Access access = Access.NewAccess("InsertOrUpdateAlranorProjectHeader");
            // This probe carries only the Id and UserId key for the lookup.
            AlranorProjectHeaderLong entity = new AlranorProjectHeaderLong
            {
                Id = infoFloId,
                UserId = _userId
            };
            AlranorProjectHeaderLong alranorProjectHeaderLong = AlranorProjectHeaderOps.Load(access, entity);
            if (alranorProjectHeaderLong != null)
            {
                alranorProjectHeaderLong.AlranorId = alranorId;
                alranorProjectHeaderLong.LastSync = lastSync;
                alranorProjectHeaderLong.LastSyncExternal = lastSyncExternal;
            }
            else
            {
                alranorProjectHeaderLong = new AlranorProjectHeaderLong
                {
                    Id = infoFloId,
                    UserId = _userId,
                    AlranorId = alranorId,
                    LastSync = lastSync,
                    LastSyncExternal = lastSyncExternal
                };
            }
            // A save failure is logged with the header description and rethrown, so the base class
            // sees the error.
            try
            {
                AlranorProjectHeaderOps.SaveOrUpdate(access, alranorProjectHeaderLong);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error saving or updating alranor project header" + GetHeaderDestLog(alranorProjectHeaderLong));
                throw;
            }
            return alranorProjectHeaderLong;
        }
        /// <summary>
        /// Reads the full listing project by the header's id and wraps it; any error is logged with
        /// the header description and rethrown.
        /// </summary>
        protected override AlranorProjectItem LoadEntityFromAlranor(AlranorProjectHeader headerAlranor)
        {
            try
            {
                return new AlranorProjectItem(_alranorProjectDao.Load(headerAlranor.Id));
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading alranor Project entity" + GetHeaderSrcLog(headerAlranor));
                throw;
            }
        }
        /// <summary>
        /// Maps the listing project to a new ProjectLong and resolves the client contact through
        /// the stored contact pairs. The contact and each company linked to it are added as members
        /// before the save, and category relations are added for the contact, its companies and,
        /// after the save, the project. It returns null when the save yields no project with an id.
        /// Any exception is logged and rethrown.
        /// </summary>
        protected override ProjectSyncItem AddAlranorEntityToInfoFlo(AlranorProjectItem entitySrc)
        {
            try
            {
                ProjectSyncItem projectSyncItem = new ProjectSyncItem();
                AlranorProject alranorProject = entitySrc.Item;
                ProjectLong projectLong = AlranorProjectSyncUtils.AlranorProjectToProject(alranorProject, _userId, _projectTypes, _projectProperties);
                // A null FileNo becomes "", and "" never matches because LoadConfig skips blank
                // names.
                string key = (alranorProject.FileNo ?? "").Trim();
                // On a miss TryGetValue leaves categoryId as Guid.Empty, which the Ensure helpers
                // treat as "no category".
                _categoryIdsByName.TryGetValue(key, out var categoryId);
                using Access access = Access.NewAccess("AddAlranorEntityToInfoFlo");
                ContextHeader.AddHeader("ImportAccountSystemId", _userId);
                // Guid.Empty means the listing client has no paired contact; the project is not
                // created, and the exception passes through the catch below.
                Guid contactId = AlranorContactHeaderOps.LoadContactId(access, _userId, alranorProject.ClientId);
                if (contactId == Guid.Empty)
                {
                    throw new ApplicationException("Error in AddAlranorEntityToInfoFlo remap map_client_contact");
                }
                ContactLong contactLong = ContactOps.Read(access, contactId);
                if (contactLong?.Contact == null)
                {
                    Logger.LogDebug(string.Format("AddAlranorEntityToInfoFlo skipped contactId {0}", contactId));
                    throw new ApplicationException("Error in AddAlranorEntityToInfoFlo remap map_client_contact");
                }
                // SingleOrDefault throws if the contact lists the main category more than once. If
                // it lists it exactly once, the contact is moved to the secondary category
                // locally, and then update, remove-relation and new-relation messages go to its
                // sharing users and owner.
                if (contactLong.BusinessEntities.SingleOrDefault(be => be.EntityType == EntityType.Category && be.Id == _mainCategoryId) != null)
                {
                    contactLong = AlranorUtils.UnsetCategory(access, _mainCategoryId, contactLong);
                    contactLong = AlranorUtils.SetCategory(access, _secondaryCategoryId, contactLong);
                    AlranorUtils.SendUpdateContactMessage(access, contactLong, _userId);
                    AlranorUtils.SendRemoveCategoryRelationMessage(new EntityRelation(EntityType.Category, _mainCategoryId, EntityType.Contact, contactLong.Contact.Id, EntityRelationType.Member), contactLong.SharedToUsers, contactLong.Contact.OwnerId);
                    AlranorUtils.SendNewCategoryRelationMessage(new EntityRelation(EntityType.Category, _secondaryCategoryId, EntityType.Contact, contactLong.Contact.Id, EntityRelationType.Member), contactLong.SharedToUsers, contactLong.Contact.OwnerId);
                }
                // Members are added before the save, so the project is created already linked to
                // the contact and to each company related to that contact.
                projectLong.MemberEntities.Add(new Entity(EntityType.Contact, contactId));
                // Contact and company category relations are added even when the save later
                // returns no usable project.
                EnsureCategoryRelation(categoryId, contactId);
                foreach (Guid companyId in EntityRelationOps.LoadAllIds(access, EntityType.Contact, contactId, EntityType.Company, EntityRelationType.Member))
                {
                    projectLong.MemberEntities.Add(new Entity(EntityType.Company, companyId));
                    EnsureCompanyCategoryRelation(categoryId, companyId);
                }
                ProjectLong savedProjectLong = _projectService.Save(projectLong, true, false);
                projectSyncItem.ProjectLong = savedProjectLong;
                // The project relation needs the id assigned by the save, so it comes after it.
                if (savedProjectLong?.Project != null && savedProjectLong.Project.Id != Guid.Empty)
                {
                    EnsureProjectCategoryRelation(categoryId, savedProjectLong.Project.Id);
                }
                // The same test on the returned item decides between a result and null; a null
                // result leaves any relations added above in place.
                if (projectSyncItem.ProjectLong?.Project != null && projectSyncItem.ProjectLong.Project.Id != Guid.Empty)
                {
                    return projectSyncItem;
                }
                return null;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error add alranor Project to InfoFlo. SrcId " + GetIdLog(entitySrc.Id) + ", project will be added on next sync");
                throw;
            }
        }
        /// <summary>
        /// These three wrappers only fix the entity type passed to EnsureRelationAdded.
        /// </summary>
        private void EnsureCategoryRelation(Guid categoryId, Guid contactId)
        {
            EnsureRelationAdded(categoryId, EntityType.Contact, contactId);
        }
        private void EnsureCompanyCategoryRelation(Guid categoryId, Guid companyId)
        {
            EnsureRelationAdded(categoryId, EntityType.Company, companyId);
        }
        private void EnsureProjectCategoryRelation(Guid categoryId, Guid projectId)
        {
            EnsureRelationAdded(categoryId, EntityType.Project, projectId);
        }
        /// <summary>
        /// Idempotent insert: an empty categoryId is a no-op, and the relation is inserted through
        /// the relation service under the sync user only when Contains reports it absent.
        /// </summary>
        private void EnsureRelationAdded(Guid categoryId, EntityType entityTypeDest, Guid relationId)
        {
            if (categoryId == Guid.Empty)
            {
                return;
            }
            bool exists;
            using (Access access = Access.NewAccess("EnsureRelationAdded"))
            {
                exists = EntityRelationOps.Contains(access, EntityType.Category, categoryId, entityTypeDest, relationId, EntityRelationType.Member);
            }
            if (!exists)
            {
                _entityRelationService.Insert(new EntityRelation(EntityType.Category, categoryId, entityTypeDest, relationId, EntityRelationType.Member), _userId);
            }
        }
        /// <summary>
        /// Used only by the update path, for project categories that differ from the one chosen by
        /// FileNo.
        /// </summary>
        private void RemoveProjectCategoryRelation(Guid categoryId, Guid projectId)
        {
            RemoveCategoryRelation(categoryId, EntityType.Project, projectId);
        }
        /// <summary>
        /// Mirror of EnsureRelationAdded: it deletes the relation only when it exists, and does
        /// nothing for an empty categoryId.
        /// </summary>
        private void RemoveCategoryRelation(Guid categoryId, EntityType entityTypeDest, Guid relationId)
        {
            if (categoryId == Guid.Empty)
            {
                return;
            }
            bool exists;
            using (Access access = Access.NewAccess("EnsureSystemRelationAdded"))
            {
                exists = EntityRelationOps.Contains(access, EntityType.Category, categoryId, entityTypeDest, relationId, EntityRelationType.Member);
            }
            if (exists)
            {
                _entityRelationService.Delete(EntityType.Category, categoryId, entityTypeDest, relationId, EntityRelationType.Member, _userId);
            }
        }
        /// <summary>
        /// Reads the paired project and merges the listing fields into it. It resolves the client
        /// contact as the add path does and builds the wanted client set: that contact plus its
        /// companies. After saving, it adds missing participants, removes contacts that left, and
        /// adjusts category relations. It returns the project's ModifiedOn for the header update.
        /// </summary>
        protected override DateTime UpdateAlranorEntityToInfoFlo(AlranorProjectItem entitySrc, AlranorProjectHeaderLong destHeader)
        {
            try
            {
                using Access access = Access.NewAccess("UpdateAlranorEntityToInfoFlo");
                ContextHeader.AddHeader("ImportAccountSystemId", _userId);
                ProjectLong projectLong = ProjectOps.Read(access, destHeader.Id);
                AlranorProject alranorProject = entitySrc.Item;
                ProjectLong updatedProjectLong = AlranorProjectSyncUtils.UpdateInfoFloProject(alranorProject, projectLong, _projectTypes, _projectProperties);
                string key = (alranorProject.FileNo ?? "").Trim();
                _categoryIdsByName.TryGetValue(key, out var categoryId);
                // Holds the entities that should take part in the project after this update.
                IList<Entity> clientEntities = new List<Entity>();
                Guid contactId = AlranorContactHeaderOps.LoadContactId(access, _userId, alranorProject.ClientId);
                if (contactId == Guid.Empty)
                {
                    throw new ApplicationException("Error in UpdateAlranorEntityToInfoFlo remap map_client_contact");
                }
                ContactLong contactLong = ContactOps.Read(access, contactId);
                if (contactLong?.Contact == null)
                {
                    Logger.LogDebug(string.Format("UpdateAlranorEntityToInfoFlo skipped contactId {0}", contactId));
                    throw new ApplicationException("Error in UpdateAlranorEntityToInfoFlo remap map_client_contact");
                }
                if (contactLong.BusinessEntities.SingleOrDefault(be => be.EntityType == EntityType.Category && be.Id == _mainCategoryId) != null)
                {
                    contactLong = AlranorUtils.UnsetCategory(access, _mainCategoryId, contactLong);
                    contactLong = AlranorUtils.SetCategory(access, _secondaryCategoryId, contactLong);
                    AlranorUtils.SendUpdateContactMessage(access, contactLong, _userId);
                    AlranorUtils.SendRemoveCategoryRelationMessage(new EntityRelation(EntityType.Category, _mainCategoryId, EntityType.Contact, contactLong.Contact.Id, EntityRelationType.Member), contactLong.SharedToUsers, contactLong.Contact.OwnerId);
                    AlranorUtils.SendNewCategoryRelationMessage(new EntityRelation(EntityType.Category, _secondaryCategoryId, EntityType.Contact, contactLong.Contact.Id, EntityRelationType.Member), contactLong.SharedToUsers, contactLong.Contact.OwnerId);
                }
                clientEntities.Add(new Entity(EntityType.Contact, contactId));
                EnsureCategoryRelation(categoryId, contactId);
                foreach (Guid companyId in EntityRelationOps.LoadAllIds(access, EntityType.Contact, contactId, EntityType.Company, EntityRelationType.Member))
                {
                    clientEntities.Add(new Entity(EntityType.Company, companyId));
                    EnsureCompanyCategoryRelation(categoryId, companyId);
                }
                // The project is saved before participants are compared, so relations are diffed
                // against the stored project.
                _projectService.Update(updatedProjectLong);
                Guid projectId = updatedProjectLong.Project.Id;
                // Current participants are read through the Contact relation type; the two
                // differences below compare them with the wanted set.
                IList<Entity> projectEntities = EntityRelationOps.LoadAllEntities(access, EntityType.Project, projectId, EntityRelationType.Contact);
                // Wanted entities not yet related become new participants under the sync user.
                List<ProjectParticipant> participants = clientEntities.Except(projectEntities).Select(e => new ProjectParticipant(projectId, e, _userId)).ToList();
                _projectService.InsertParticipants(updatedProjectLong.Project, participants);
                // Related entities no longer wanted; only contacts among them are examined.
                IEnumerable<Entity> formerEntities = projectEntities.Except(clientEntities);
                List<Entity> leavingContacts = new List<Entity>();
                foreach (Entity formerEntity in formerEntities)
                {
                    if (formerEntity.EntityType != EntityType.Contact)
                    {
                        continue;
                    }
                    // Both category tests read the categories of the leaving contact (formerEntity).
                    List<Entity> categories = EntityRelationOps.LoadAllEntities(access, EntityType.Contact, formerEntity.Id, EntityRelationType.Member).Where(e => e.EntityType == EntityType.Category).ToList();
                    // A leaving contact is dropped from the project only if it lacks the main
                    // category; leaving companies are never removed here.
                    if (!categories.Exists(e => e.Id == _mainCategoryId))
                    {
                        leavingContacts.Add(formerEntity);
                    }
                    // Independently, a leaving contact in the secondary category is moved back to
                    // the main one when the listing has no property for its paired listing contact
                    // id. A contact in the secondary but not the main category is both removed and
                    // moved back, because the category list was read before the move.
                    if (categories.Exists(e => e.Id == _secondaryCategoryId))
                    {
                        string clientContactId = AlranorContactHeaderOps.LoadAlranorContactId(access, _userId, formerEntity.Id);
                        if (!_alranorProjectDao.HasPropertyByAlranorContactId(clientContactId))
                        {
                            ContactLong leavingContactLong = ContactOps.Read(access, formerEntity.Id);
                            leavingContactLong = AlranorUtils.UnsetCategory(access, _secondaryCategoryId, leavingContactLong);
                            leavingContactLong = AlranorUtils.SetCategory(access, _mainCategoryId, leavingContactLong);
                            AlranorUtils.SendUpdateContactMessage(access, leavingContactLong, _userId);
                            AlranorUtils.SendRemoveCategoryRelationMessage(new EntityRelation(EntityType.Category, _secondaryCategoryId, EntityType.Contact, leavingContactLong.Contact.Id, EntityRelationType.Member), leavingContactLong.SharedToUsers, leavingContactLong.Contact.OwnerId);
                            AlranorUtils.SendNewCategoryRelationMessage(new EntityRelation(EntityType.Category, _mainCategoryId, EntityType.Contact, leavingContactLong.Contact.Id, EntityRelationType.Member), leavingContactLong.SharedToUsers, leavingContactLong.Contact.OwnerId);
                        }
                    }
                }
                // All removals are sent in one call after the loop has collected them.
                List<ProjectParticipant> leavingParticipants = leavingContacts.Select(p => new ProjectParticipant(projectId, p, _userId)).ToList();
                _projectService.RemoveParticipants(updatedProjectLong.Project, leavingParticipants);
                // Read after the participant changes; these are the project's categories before
                // FileNo is applied.
                IList<Guid> projectCategoryIds = EntityRelationOps.LoadAllIds(access, EntityType.Project, projectId, EntityType.Category, EntityRelationType.Member);
                // Every category relation of the project other than the one matching FileNo is
                // passed to the removal helper; with no match, categoryId is Guid.Empty and all
                // existing categories are passed.
                foreach (Guid otherCategoryId in projectCategoryIds.Where(id => id != categoryId))
                {
                    RemoveProjectCategoryRelation(otherCategoryId, projectId);
                }
                // When FileNo matches no category, categoryId is Guid.Empty and
                // EnsureProjectCategoryRelation returns without inserting anything.
                if (!projectCategoryIds.Contains(categoryId))
                {
                    EnsureProjectCategoryRelation(categoryId, projectId);
                }
                // Returns ModifiedOn as held by the updated object, which UpdateInfoFloHeader then
                // records.
                return updatedProjectLong.Project.ModifiedOn;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error update alranor Project to InfoFlo. SrcId " + GetIdLog(entitySrc.Id) + ", project might not be updated");
                throw;
            }
        }
        /// <summary>
        /// A listing-side deletion never deletes the InfoFlo project; it only marks it complete. A
        /// header already marked deleted is skipped.
        /// </summary>
        protected override void DeleteEntityFromInfoFlo(AlranorProjectHeaderLong headerDest, AlranorProjectHeader headerSrc)
        {
            if (headerDest.IsDeleted)
            {
                return;
            }
            try
            {
                using Access access = Access.NewAccess("DeleteEntityFromInfoFlo");
                ProjectLong projectLong = ProjectOps.Read(access, headerDest.Id);
                // A tolerance of 0.01 counts 99.995 as complete and leaves it alone, while 99.9 is
                // set to 100 and saved; a missing Project changes nothing.
                if (projectLong.Project != null && Math.Abs(projectLong.Project.PercentComplete - 100f) > 0.01)
                {
                    projectLong.Project.PercentComplete = 100f;
                    _projectService.Update(projectLong);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error update project in DeleteEntityFromInfoFlo" + GetHeaderDestLog(headerDest));
                throw;
            }
        }
        /// <summary>
        /// Wraps the project read for the header's id; any error is logged with the header
        /// description and rethrown.
        /// </summary>
        protected override ProjectSyncItem LoadEntityFromInfoFlo(AlranorProjectHeaderLong headerInfoFlo)
        {
            try
            {
                using Access access = Access.NewAccess("LoadEntityFromInfoFlo");
                return new ProjectSyncItem
                {
                    ProjectLong = ProjectOps.Read(access, headerInfoFlo.Id),
                    Id = headerInfoFlo.Id
                };
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error reading InfoFlo project entity. " + GetHeaderDestLog(headerInfoFlo));
                throw;
            }
        }
        protected override int GetAverageHeaderKeys()
        {
            return 1;
        }
        /// <summary>
        /// Creates the shared logger from the declaring type found by reflection, before the class
        /// is first used.
        /// </summary>
        static ProjectSync()
        {
            Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        }
    }
}
