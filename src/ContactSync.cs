/*
 * Syncs contact records from an Alranor source into InfoFlo for one session user and keeps a
 * tracking row for each linked pair. The header loader joins the stored tracking rows with the ids
 * and update times from the source DAO. The base class then calls the add, update, delete and load
 * hooks. Those hooks write contacts, companies and relations through the Ops classes over a new
 * "Alranor" access, and then send cluster messages so clients see the changes. sessionUserId
 * starts as Guid.Empty and only LoadConfig sets it, so LoadConfig must run first; otherwise every
 * query, tracking row and message uses the empty user.
 */
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.IM;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.MetaData;
using PELDEBEX.ServerCluster.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Data.SqlTypes;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Model;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Sync.Alranor.Item;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;
    using ContactOps = PELDEBEX.ServerCluster.Client.ContactOps;
    using CompanyOps = PELDEBEX.ServerCluster.Client.CompanyOps;
    using ContactOwnerOps = PELDEBEX.ServerCluster.Entity.ContactOps;
    using CompanyOwnerOps = PELDEBEX.ServerCluster.Entity.CompanyOps;

    /// <summary>
    /// Syncs contacts between the Alranor source and the InfoFlo CRM. Each InfoFlo contact is
    /// paired with a Alranor id through a AlranorContactHeaderLong row that is stored per session
    /// user. The base class decides which items to add, update or delete. This class only loads,
    /// writes and tracks them.
    /// </summary>
    public class ContactSync : AlranorSync<AlranorContactHeader, AlranorContactHeaderLong, AlranorContactItem, ContactSyncItem>
    {
        /// <summary>
        /// The logger category is the declaring type, found by reflection, so log lines are tagged
        /// with this class.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IAlranorContactDao AlranorContactDao;
        /// <summary>
        /// MainCategoryId is the only category this class assigns. SecondaryCategoryId is only read
        /// when checking whether a contact is already categorised.
        /// </summary>
        private readonly Guid MainCategoryId;
        private readonly Guid SecondaryCategoryId;
        /// <summary>
        /// Every tracking-row query and save, and every message recipient list, uses this
        /// per-session user id.
        /// </summary>
        private Guid sessionUserId = Guid.Empty;

        public ContactSync(IAlranorContactDao alranorContactDao, Guid mainCategoryId, Guid secondaryCategoryId)
        {
            AlranorContactDao = alranorContactDao;
            MainCategoryId = mainCategoryId;
            SecondaryCategoryId = secondaryCategoryId;
        }

        /// <summary>
        /// Sets the base-class SyncConfig and the session user together. Call this before any sync
        /// pass so the user id is in place.
        /// </summary>
        public void LoadConfig(SyncConfig config, Guid userId)
        {
            SyncConfig = config;
            sessionUserId = userId;
        }

        /// <summary>
        /// A null header gives an empty string, not an exception. The label "FirstName" prints
        /// header.Name, and the flags print as "y" or "n".
        /// </summary>
        protected override string GetHeaderSrcLog(AlranorContactHeader header)
        {
            return header != null ? $"Alranor.Contact.Id={GetIdLog(header.AlranorId)}"
                + $",FirstName={header.Name},"
                + $"LastModified={string.Format(DataFormat.CustomDateTime, header.LastModified)},"
                + $"LastSync={string.Format(DataFormat.CustomDateTime, header.LastSync)},IsDeleted={(header.IsDeleted ? "y" : "n")}"
                : string.Empty;
        }

        protected override string GetSrcName() => "Alranor";

        protected override string GetDestName() => "InfoFlo";

        protected override string GetEntityName() => "Contact";

        protected override string GetEntityNamePlural() => "Contacts";

        /// <summary>
        /// Builds both header lists for the base class. contactHeaders is every tracking row for
        /// the session user. alranorItemHeaders has one header per source id, with LastSync taken
        /// from the matching tracking row's LastSyncExternal. Either load that fails is logged and
        /// rethrown, which ends the pass.
        /// </summary>
        protected override void GetAlranorAndInfoFloHeaders(out IList<AlranorContactHeader> alranorItemHeaders, out IList<AlranorContactHeaderLong> contactHeaders)
        {
            Dictionary<string, AlranorContactHeaderLong> dicHeaders;
            try
            {
                using var alranorAccess = Access.NewAccess("Alranor");
                contactHeaders = AlranorContactHeaderOps.LoadAll(alranorAccess, sessionUserId);
                dicHeaders = [];
                foreach (AlranorContactHeaderLong item in contactHeaders)
                {
                    // Only the first header for each Alranor id is kept, and headers with no
                    // Alranor id are left out. A second InfoFlo contact that points at the same
                    // Alranor id therefore gets no LastSync value from here.
                    if (!string.IsNullOrEmpty(item.AlranorId) && !dicHeaders.ContainsKey(item.AlranorId))
                    {
                        dicHeaders.Add(item.AlranorId, item);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.LoadAll(access, userId) Error");
                throw;
            }
            // Assigned before the DAO call so the out parameter is set even when the list ends up
            // empty.
            alranorItemHeaders = [];
            try
            {
                var contactIds = AlranorContactDao.LoadAll();
                foreach (var contactId in contactIds)
                {
                    // A source row with no LastUpdate gets the SQL Server datetime minimum, so it
                    // counts as the oldest possible change.
                    var alranorHeader = new AlranorContactHeader
                    {
                        Id = contactId.Id,
                        LastModified = (contactId.LastUpdate != null) ? (DateTime)contactId.LastUpdate : (DateTime)SqlDateTime.MinValue,
                    };
                    // A source id with no tracking row leaves header null, so that source header
                    // keeps its default LastSync and looks never-synced.
                    dicHeaders.TryGetValue(alranorHeader.Id, out var header);
                    if (header != null)
                    {
                        alranorHeader.LastSync = header.LastSyncExternal;
                    }
                    alranorItemHeaders.Add(alranorHeader);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "AlranorContactDao.LoadAll() Error");
                throw;
            }            
        }

        /// <summary>
        /// Loads the InfoFlo-side exclusions first, then the Alranor-side ones, each through its
        /// own access scoped to the session user. A failure in either is logged and rethrown.
        /// </summary>
        protected override void GetAlranorAndInfoFloExclusionLists(out IList<AlranorSyncExclusion> exclusionSrcList, out IList<ObjectSyncExclusion> exclusionDestList)
        {
            exclusionDestList = [];
            try
            {
                using var access = Access.NewAccess("Alranor");
                exclusionDestList = AlranorContactSyncExclusionOps.LoadAll(access, sessionUserId);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.GetExclusionListFromDast(access, userId) Error");
                throw;
            }
            exclusionSrcList = [];
            try
            {
                using var access = Access.NewAccess("Alranor");
                exclusionSrcList = AlranorContactSyncAlranorExclusionOps.LoadAll(access, sessionUserId);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.GetExclusionList(access, userId) Error");
                throw;
            }
        }

        /// <summary>
        /// The tracking row for contactHeader gets the InfoFlo LastModified as LastSync and the
        /// source LastModified as LastSyncExternal. The returned source header sets LastSync equal
        /// to LastModified, so the pair reads as in sync straight away.
        /// </summary>
        protected override AlranorContactHeader AddAlranorHeader(AlranorContactItem entitySrc, AlranorContactHeaderLong contactHeader)
        {
            AddInfoFloHeaderTracker(contactHeader.Id, entitySrc.Id, contactHeader.LastModified, entitySrc.LastModified);

            return new AlranorContactHeader
            {
                Id = entitySrc.Id,
                LastModified = entitySrc.LastModified,
                LastSync = entitySrc.LastModified,
            };
        }
        /// <summary>
        /// Called after a source contact has been written to InfoFlo. It records the new contact's
        /// ModifiedOn as LastSync and the source LastModified as LastSyncExternal, then returns the
        /// saved tracking row.
        /// </summary>
        protected override AlranorContactHeaderLong AddInfoFloHeader(ContactSyncItem entityDest, AlranorContactHeader alranorHeader)
        {
            return AddInfoFloHeaderTracker(entityDest.Id, alranorHeader.Id, entityDest.ContactLong.Contact.ModifiedOn, alranorHeader.LastModified);
        }

        /// <summary>
        /// The InfoFlo side keeps its own LastModified as LastSync, while both source stamps move
        /// to lastModified. Example: with headerDest.LastModified T1 and lastModified T2, the
        /// tracking row saves LastSync T1 and LastSyncExternal T2.
        /// </summary>
        protected override void UpdateAlranorHeader(AlranorContactHeader headerSrc, AlranorContactHeaderLong headerDest, DateTime lastModified)
        {
            headerSrc.LastModified = lastModified;
            headerDest.LastSync = headerDest.LastModified;

            headerSrc.LastSync = lastModified;
            // LastSyncExternal mirrors the new source timestamp. This is the value that the header
            // loader copies back into AlranorContactHeader.LastSync.
            headerDest.LastSyncExternal = headerSrc.LastSync;

            AddInfoFloHeaderTracker(headerDest.Id, headerSrc.Id, headerDest.LastSync, headerDest.LastSyncExternal);
        }
        /// <summary>
        /// Example: with source LastModified S and lastModified D, the row saves LastSync D and
        /// LastSyncExternal S. On the next load, S comes back as the source header's LastSync, so
        /// the pair only looks changed once the source LastModified moves past S.
        /// </summary>
        protected override void UpdateInfoFloHeader(AlranorContactHeaderLong headerDest, AlranorContactHeader headerSrc, DateTime lastModified)
        {
            headerDest.LastModified = lastModified;
            // This must run before the LastSyncExternal line, because it copies the value
            // just assigned here.
            headerSrc.LastSync = headerSrc.LastModified;
            headerDest.LastSync = lastModified;
            headerDest.LastSyncExternal = headerSrc.LastSync;
            // The link is re-stamped in case this header was matched without a stored Alranor id.
            headerDest.AlranorId = headerSrc.Id;

            AddInfoFloHeaderTracker(headerDest.Id, headerDest.AlranorId, headerDest.LastSync, headerDest.LastSyncExternal);
        }
        /// <summary>
        /// This removes only the tracking row for the source id, not the source contact. Every row
        /// with that AlranorId is targeted, whatever the InfoFlo id is.
        /// </summary>
        protected override void DeleteAlranorHeader(AlranorContactHeader headerSrc)
        {
            Logger.LogDebug("Deleting Alranor header {@headerSrc}", GetHeaderSrcLog(headerSrc));

            // Deletion is keyed on AlranorId only, so the header is built with just that field
            // set.
            var alranorHeader = new AlranorContactHeaderLong() { AlranorId = headerSrc.Id };
            try
            {
                using var alranorAccess = Access.NewAccess("Alranor");
                AlranorContactHeaderOps.Delete(alranorAccess, alranorHeader);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.Delete(access, headerSrc) Error {@0}", [GetHeaderSrcLog(headerSrc)]);
                throw;
            }
        }

        /// <summary>
        /// Removes only the given tracking row; the InfoFlo contact itself is left untouched here.
        /// </summary>
        protected override void DeleteInfoFloHeader(AlranorContactHeaderLong headerDest)
        {
            Logger.LogDebug(
                "InfoFlo.ContactSync.DeleteInfoFloHeader Id={@0}",
                [GetHeaderDestLog(headerDest)]
            );
            try
            {
                using var alranorAccess = Access.NewAccess("Alranor");
                AlranorContactHeaderOps.Delete(alranorAccess, headerDest);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "InfoFlo.ContactSync.DeleteInfoFloHeader(access, headerDest) Error {@0}", [GetHeaderDestLog(headerDest)]);
                throw;
            }
        }

        /// <summary>
        /// Upserts the tracking row keyed by session user and InfoFlo id. An existing row gets its
        /// Alranor id and both stamps overwritten; otherwise a new row is built. The load and the
        /// save share one access. A Load failure propagates without this method's error log.
        /// </summary>
        private AlranorContactHeaderLong AddInfoFloHeaderTracker(Guid infoFloId, string alranorId, DateTime infoFloLastSync, DateTime infoFloLastSyncExternal)
        {
            Logger.LogDebug(
                "AddInfoFloHeaderTracker InfoflowId = {@0}, alranorId = {@1}, infoFloLastSync = {@2}, infoFloLastSyncExternal = {@3}",
                [GetIdLog(infoFloId), GetIdLog(alranorId), infoFloLastSync, infoFloLastSyncExternal]
            );
            using var alranorAccess = Access.NewAccess("Alranor");
            // This probe object carries only the key fields that Load looks up by.
            var header = new AlranorContactHeaderLong { UserId = sessionUserId, Id = infoFloId };
            header = AlranorContactHeaderOps.Load(alranorAccess, header);
            // A null result from Load is taken as meaning no row exists yet for this user and
            // contact.
            if (header != null)
            {
                header.AlranorId = alranorId;
                header.LastSync = infoFloLastSync;
                header.LastSyncExternal = infoFloLastSyncExternal;
            }
            else
            {
                header = new AlranorContactHeaderLong
                {
                    Id = infoFloId,
                    UserId = sessionUserId,
                    AlranorId = alranorId,
                    LastSync = infoFloLastSync,
                    LastSyncExternal = infoFloLastSyncExternal
                };
            }

            try
            {
                AlranorContactHeaderOps.SaveOrUpdate(alranorAccess, header);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.SaveOrUpdate(access, header) Error {@0}", [GetHeaderDestLog(header)]);
                throw;
            }

            return header;
        }

        /// <summary>
        /// Wraps the DAO record for the source id in an AlranorContactItem. A load failure is
        /// logged with the header details and rethrown.
        /// </summary>
        protected override AlranorContactItem LoadEntityFromAlranor(AlranorContactHeader headerAlranor)
        {
            try
            {
                return new AlranorContactItem(AlranorContactDao.Load(headerAlranor.Id));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.AlranorContactDao.Load(alranorAccess, headerAlranor.Id) Error {@0}", [GetHeaderSrcLog(headerAlranor)]);
                throw;
            }
        }

        /// <summary>
        /// Creates the InfoFlo side of a new source contact in this order: the optional company,
        /// the contact, the category message, then the company link. The company link needs both
        /// ids, so it comes last. ClientAdd1 is used as the company name. Any failure is logged and
        /// rethrown.
        /// </summary>
        protected override ContactSyncItem AddAlranorEntityToInfoFlo(AlranorContactItem entitySrc)
        {
            try
            {
                var contactSyncItem = new ContactSyncItem();
                var alranorContact = entitySrc.Item;
                var hasAlranorCompany = !string.IsNullOrWhiteSpace(alranorContact.ClientAdd1);
                using var access = Access.NewAccess("Alranor");
                // Puts the session user into the context header before any Ops call in this
                // method.
                ContextHeader.AddHeader(Constants.Key.UserId, sessionUserId);

                var companyId = Guid.Empty;
                if (hasAlranorCompany)
                {
                    string alranorCompanyName = alranorContact.ClientAdd1;
                    var compLong = new CompanyLong
                    {
                        Company = new Company { CompanyName = alranorCompanyName, OwnerId = sessionUserId },
                        OwnerEntity = new Entity(EntityType.User, sessionUserId),
                        BusinessEntities = [],
                    };
                    // A new company is inserted whenever ClientAdd1 is not blank. No search for an
                    // existing company with that name happens here.
                    companyId = CompanyOps.Insert(access, compLong);
                    SendNewCompanyMessage(compLong);
                }

                var contLong = AlranorContactSyncUtils.AlranorContactToContact(alranorContact, sessionUserId);
                contLong.OwnerEntity = new Entity(EntityType.User, sessionUserId);
                contLong.Contact.OwnerId = sessionUserId;
                // Only a ClientStatus equal to "client" (invariant compare) sets the category.
                // BusinessEntities is then replaced by a list holding just the main category
                // before the insert.
                var setToCategory = StringUtils.EqualsInvariant(alranorContact.ClientStatus, "client");
                if (setToCategory)
                {
                    contLong.BusinessEntities = new List<Entity> { new Entity { EntityType = EntityType.Category, Id = MainCategoryId } };
                }

                // The returned id is what the category message and the company relation below
                // refer to.
                var contactId = ContactOps.Insert(access, contLong);
                SendNewContactMessage(contLong);

                // No category relation row is inserted here. The category is only set through
                // BusinessEntities before the insert, and this step just sends the relation
                // message.
                if (setToCategory)
                {
                    AlranorUtils.SendNewCategoryRelationMessage(
                        new EntityRelation(EntityType.Category, MainCategoryId, EntityType.Contact, contactId, EntityRelationType.Related),
                        contLong.SharedToUsers,
                        sessionUserId);
                }
                
                // The company link is inserted only after both records exist. Its message goes to
                // an empty shared-user list plus the session user.
                if (companyId != Guid.Empty)
                {
                    EntityRelationOps.Insert(access, EntityType.Company, companyId, EntityType.Contact, contactId, EntityRelationType.Related);
                    AlranorUtils.SendNewCompanyRelationMessage(
                        new EntityRelation(EntityType.Company, companyId, EntityType.Contact, contactId, EntityRelationType.Related),
                        [],
                        sessionUserId
                    );
                }

                contactSyncItem.ContactLong = contLong;
                // The caller gets null unless ContactLong, its Contact and a non-empty Contact.Id
                // are all present.
                return contactSyncItem.ContactLong == null
                    || contactSyncItem.ContactLong.Contact == null
                    || contactSyncItem.ContactLong.Contact.Id == Guid.Empty
                    ? null : contactSyncItem;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.AddAlranorEntityToInfoFlo(access, sessionUserId, entitySrc) Error {@0}", [GetIdLog(entitySrc.Id)]);
                throw;
            }
        }

        /// <summary>
        /// Sends an OwnAdded contact message to every shared user plus the session user. The List
        /// constructor does not remove duplicates, so the session user can appear twice. The
        /// messaging mode comes from the ClusterMessagingMode app setting.
        /// </summary>
        private void SendNewContactMessage(ContactLong contactLong)
        {
            var clientRecord = new ContactClientRecord(ContactLongToContactOwner(contactLong),
                ContactMessageType.OwnAdded,
                Guid.Empty);
            const string onNewMessageImplKey = MessageConstants.Contact.OnNewMessageImpl;

            var msgContactNew = new MessageEventArgs(MessageType.ContactMessage, clientRecord)
            {
                ToUserIds = new List<Guid>(contactLong.SharedToUsers) { sessionUserId }
            };
            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ClusterMessagingMode"],
                                            onNewMessageImplKey,
                                                    msgContactNew);
            Logger.LogDebug("ContactSync.SendNewContactMessage : Contact ID = {@0}, userId : {@1}",
                [contactLong.Contact.Id, sessionUserId]
            );
        }

        /// <summary>
        /// New-company messages go only to the session user, because a freshly built company has no
        /// shared users.
        /// </summary>
        private void SendNewCompanyMessage(CompanyLong companyLong)
        {
            var clientRecord = new CompanyClientRecord(CompanyLongToCompanyOwner(companyLong),
                CompanyMessageType.OwnAdded,
                Guid.Empty);
            const string onNewMessageImplKey = MessageConstants.Company.OnNewMessageImpl;

            var msgCompanyNew = new MessageEventArgs(MessageType.CompanyMessage, clientRecord)
            {
                ToUserIds = new List<Guid> { sessionUserId }
            };
            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ClusterMessagingMode"],
                                            onNewMessageImplKey,
                                                    msgCompanyNew);
            Logger.LogDebug("ContactSync.SendNewCompanyMessage : Company ID = {@0}, userId : {@1}",
                [companyLong.Company.Id, sessionUserId]
            );
        }

        /// <summary>
        /// Applies the source record to an existing InfoFlo contact. It first settles the company
        /// link, then the fields, the category, related "Helped" contacts and messages. Relation
        /// removals and inserts come after the save. It returns the saved contact's ModifiedOn, or
        /// the current UTC time when the InfoFlo contact is gone.
        /// </summary>
        protected override DateTime UpdateAlranorEntityToInfoFlo(AlranorContactItem entitySrc, AlranorContactHeaderLong destHeader)
        {
            try
            {
                using var access = Access.NewAccess("Alranor");
                ContextHeader.AddHeader(Constants.Key.UserId, sessionUserId);

                var contactId = destHeader.Id;
                var contLong = ContactOps.Read(access, contactId);
                if (contLong?.Contact == null)
                {
                    Logger.LogDebug("InfoFlo.ContactSync.UpdateAlranorEntityToInfoFlo(access, sessionUserId, entitySrc, destHeader) No Contact destHeader ID = {@ID}", [contactId]);
                    // The contact was deleted on the InfoFlo side, so nothing is written and the
                    // current UTC time is handed back as the stamp.
                    return DateTime.UtcNow;
                }
                var alranorContact = entitySrc.Item;
                // Only the company entries among the contact's business entities count as linked
                // companies.
                var infoFloCompanyIds = contLong.BusinessEntities.Where(e => e.EntityType == EntityType.Company).Select(e => e.Id).ToList();
                var companyId = Guid.Empty;
                var alranorCompanyName = alranorContact.ClientAdd1;
                var removeCompanyIds = new List<Guid>();
                // Cases for the company link. With no companies and a name, a company is created.
                // With one or more companies and a name, the single company is renamed, or a new
                // company is added if no linked one has the name. With no name, a link is removed
                // only when there is exactly one. Example: linked to A and B, source name C gives
                // a new company C linked beside A and B.
                if (infoFloCompanyIds.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(alranorCompanyName))
                    {
                        var comLong = new CompanyLong
                        {
                            Company = new Company { CompanyName = alranorCompanyName, OwnerId = sessionUserId },
                            OwnerEntity = new Entity(EntityType.User, sessionUserId),
                            BusinessEntities = [],
                        };
                        companyId = CompanyOps.Insert(access, comLong);
                        SendNewCompanyMessage(comLong);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(alranorCompanyName))
                    {
                        if (infoFloCompanyIds.Count == 1)
                        {
                            var company = CompanyOps.Read(access, infoFloCompanyIds[0]);
                            // This is an ordinal compare, so a difference only in letter case,
                            // such as "Acme" against "ACME", still triggers a rename.
                            if (alranorCompanyName != company.Company.CompanyName)
                            {
                                company.Company.CompanyName = alranorCompanyName;
                                CompanyOps.Update(access, company);
                                // Called only after a real rename, so company update messages go
                                // out just when the name changed.
                                UpdateSharedContactToCompany(access, company);
                            }
                        }

                        // When any linked company already has the name (compared
                        // invariant-culture), no new company is made. After the rename above
                        // the single company always matches, so only multi-company contacts can
                        // reach the insert with a new name.
                        var companyNameExists = false;
                        foreach (var id in infoFloCompanyIds)
                        {
                            // Each linked company costs one owner-record read until a name match
                            // ends the loop.
                            var owner = CompanyOwnerOps.CompanyFromCompanyId(access, id);
                            if (StringUtils.EqualsInvariant(alranorCompanyName, owner.CompanyName))
                            {
                                companyNameExists = true;
                                break;
                            }
                        }
                        if(!companyNameExists)
                        {
                            var comLong = new CompanyLong
                            {
                                Company = new Company { CompanyName = alranorCompanyName, OwnerId = sessionUserId },
                                OwnerEntity = new Entity(EntityType.User, sessionUserId),
                                BusinessEntities = [],
                            };
                            companyId = CompanyOps.Insert(access, comLong);
                            SendNewCompanyMessage(comLong);
                        }
                    }
                    else
                    {
                        // With two or more linked companies and a blank source name, no link is
                        // removed.
                        if (infoFloCompanyIds.Count == 1)
                        {
                            removeCompanyIds.Add(infoFloCompanyIds[0]);
                        }
                    }
                }

                // updatedContact is the object that gets saved. Later category handling replaces
                // it with the result of SetCategory.
                var updatedContact = AlranorContactSyncUtils.UpdateInfoFloContact(alranorContact, contLong);
                var setToCategory = StringUtils.EqualsInvariant(alranorContact.ClientStatus, "client");
                if (setToCategory)
                {
                    // A contact already related to either the main or the secondary category is
                    // left alone, and setToCategory is cleared so no category message is sent.
                    var isInCategory = EntityRelationOps
                        .LoadAllEntities(access, EntityType.Contact, contactId, EntityRelationType.Related)
                        .ToList()
                        .Exists(e => e.EntityType == EntityType.Category && (e.Id == MainCategoryId || e.Id == SecondaryCategoryId));
                    if (!isInCategory)
                    {
                        // Replaces contLong's business entities with only the main category; the
                        // saved object is the updatedContact returned by SetCategory.
                        contLong.BusinessEntities = new List<Entity> { new Entity { EntityType = EntityType.Category, Id = MainCategoryId } };
                        updatedContact = AlranorUtils.SetCategory(access, MainCategoryId, updatedContact);
                    }
                    else
                    {
                        setToCategory = false;
                    }
                }

                // The save comes before relation changes and messages, so those steps work on the
                // stored contact.
                ContactOps.Update(access, updatedContact);

                // When the owner record has a ContactSystemId, each other contact linked to it by
                // a Helped relation gets a copy of this contact's fields. The contact itself is
                // skipped.
                var infoFloContactOwner = ContactOwnerOps.ContactFromContactId(access, contLong.Contact.Id);
                if(infoFloContactOwner.ContactSystemId != Guid.Empty)
                {
                    var relatedContactIds = EntityRelationOps.LoadAllIds(access, EntityType.Contact, infoFloContactOwner.ContactSystemId, EntityType.Contact, EntityRelationType.Helped);
                    foreach(var relatedId in relatedContactIds)
                    {
                        if(relatedId == contLong.Contact.Id) continue;
                        UpdateRelationAccessContact(access, relatedId, contLong);
                    }
                }
                
                // The update message is sent only after the save and the related-contact copies.
                AlranorUtils.SendUpdateContactMessage(access, updatedContact, sessionUserId);

                if (setToCategory)
                {
                    AlranorUtils.SendNewCategoryRelationMessage(
                        new EntityRelation(EntityType.Category, MainCategoryId, EntityType.Contact, contactId, EntityRelationType.Related),
                        contLong.SharedToUsers,
                        sessionUserId);
                }

                // Each removed company link is deleted first, and the message is sent afterwards.
                foreach (var removeId in removeCompanyIds)
                {
                    EntityRelationOps.Delete(access, EntityType.Company, removeId, EntityType.Contact, contLong.Contact.Id, EntityRelationType.Related);

                    SendRemoveCompanyRelationMessage(access,
                    new EntityRelation(EntityType.Company, removeId, EntityType.Contact, contLong.Contact.Id, EntityRelationType.Related));
                }
                // The new company link is added after any removals, so a contact never loses a
                // freshly created link in the same pass.
                if (companyId != Guid.Empty)
                {
                    EntityRelationOps.Insert(access, EntityType.Company, companyId, EntityType.Contact, contactId, EntityRelationType.Related);
                    AlranorUtils.SendNewCompanyRelationMessage(
                        new EntityRelation(EntityType.Company, companyId, EntityType.Contact, contLong.Contact.Id, EntityRelationType.Related),
                        [],
                        sessionUserId
                    );
                }
                
                return updatedContact.Contact.ModifiedOn;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.UpdateAlranorEntityToInfoFlo(access, sessionUserId, entitySrc, destHeader) Error {@0}", [GetIdLog(entitySrc.Id)]);
                throw;
            }
        }

        /// <summary>
        /// Sends the RelationRemoved message only to users who can see both records. That means the
        /// company's shared users who are also the contact's shared users or owner, plus the
        /// company owner when the contact side includes it. Example: contact owner O shared to U1,
        /// company owner O shared to U1 and U2, gives recipients U1 and O.
        /// </summary>
        private void SendRemoveCompanyRelationMessage(Access access, EntityRelation relation)
        {
            var companyId = relation.LeftId;
            var contactId = relation.RightId;
            var contact = ContactOps.Read(access, contactId);
            var company = CompanyOps.Read(access, companyId);
            var contactSharedUser = contact.SharedToUsers.ToDictionary(id => id, id => id);          
            contactSharedUser.Add(contact.Contact.OwnerId, contact.Contact.OwnerId);
            var companySharedUser = company.SharedToUsers.Where(contactSharedUser.ContainsKey).ToDictionary(id => id, id => id);
           
            if(contactSharedUser.ContainsKey(company.Company.OwnerId)) companySharedUser.Add(company.Company.OwnerId, company.Company.OwnerId);

            // When nobody qualifies, no message is sent; the relation row has already been deleted
            // by the caller.
            if (companySharedUser.Keys.Count > 0)
            {

                const string onRelationMessageImplKey = MessageConstants.Company.OnRelationMessageImpl;
                var clientRecord = new CompanyClientRecord(null,
                    CompanyMessageType.RelationRemoved,
                    relation);
                var sendRelationUserIds = new List<Guid>(companySharedUser.Keys);

                var msgCompanyRelation = new MessageEventArgs(MessageType.CompanyMessage, clientRecord)
                {
                    ToUserIds = sendRelationUserIds
                };
                ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ClusterMessagingMode"],
                                                onRelationMessageImplKey,
                                                                    msgCompanyRelation);
                Logger.LogDebug("AlranorUtils.ProcessRelationMessageImpl : left : {@0}, {@1}, right : {@2}, {@1}",
                    [relation.LeftType, relation.LeftId, relation.RightType, relation.RightId]
                );
            }
        }


        /// <summary>
        /// Sends a company OwnUpdated message only when the company's owner record has an empty
        /// CompanySystemId. Recipients are the company's related users, its shared users and the
        /// session user, joined through a dictionary so each id appears once.
        /// </summary>
        private void UpdateSharedContactToCompany(Access access, CompanyLong companyLong)
        {
            var companyOwner = CompanyOwnerOps.CompanyFromCompanyId(access, companyLong.Company.Id);
            if(companyOwner.CompanySystemId == Guid.Empty)
            {
                const string onUpdateMessageImplKey = MessageConstants.Company.OnUpdateMessageImpl;
                var clientRecord = new CompanyClientRecord(companyOwner,
                    CompanyMessageType.OwnUpdated);

                var relatedUserIds = CompanyOwnerOps.GetRelatedUserId(access, companyOwner.CompanyId);
                var sharedUser = companyLong.SharedToUsers;
                var sendUserIds = new List<Guid>();
                var sendUsers = relatedUserIds.ToDictionary(id => id, id => id);
                foreach(var userId in sharedUser)
                {
                    if(!sendUsers.ContainsKey(userId))
                    {
                        sendUsers.Add(userId, userId);
                    }
                }

                if(!sendUsers.ContainsKey(sessionUserId))
                {
                    sendUsers.Add(sessionUserId, sessionUserId);
                }
                sendUserIds.AddRange(sendUsers.Keys);
                var msgContactUpdate = new MessageEventArgs(MessageType.CompanyMessage, clientRecord)
                {
                    ToUserIds = sendUserIds
                };
                ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ClusterMessagingMode"],
                                                onUpdateMessageImplKey,
                                                        msgContactUpdate);

                Logger.LogDebug("AlranorUtils.ProcessUpdateCompanyMessageImpl : Company ID = {@0}, sharedToUsers : {@1}",
                    [companyLong.Company.Id, companyLong.SharedToUsers]
                );
            }
        }

        
        /// <summary>
        /// Copies this contact's data onto a Helped-related contact, saves it, and notifies only
        /// that contact's owner. Its phone and address lists are fully replaced, so an empty source
        /// list clears them.
        /// </summary>
        private void UpdateRelationAccessContact(Access access, Guid contactId, ContactLong contactLong)
        {
            var relationContact = ContactOps.Read(access, contactId);

            //Only update field in preset.
            relationContact.Contact.FirstName = contactLong.Contact.FirstName;
            relationContact.Contact.MiddleName = contactLong.Contact.MiddleName;
            relationContact.Contact.LastName = contactLong.Contact.LastName;
            relationContact.Contact.Prefix = contactLong.Contact.Prefix;
            relationContact.Contact.JobTitle = contactLong.Contact.JobTitle;
            relationContact.Contact.Comment = contactLong.Contact.Comment;
            // An IM record bound to the related contact is created first, so the copy below always
            // has a target.
            if(relationContact.IMAccount == null)
            {
                relationContact.IMAccount = new IMAccount { EntityId = relationContact.Contact.Id, EntityType = EntityType.Contact };
            }
            // A source contact without an IM record leaves the linked contact's handles as they are.
            if (contactLong.IMAccount != null)
            {
                relationContact.IMAccount.Facebook = contactLong.IMAccount.Facebook;
                relationContact.IMAccount.LinkedIn = contactLong.IMAccount.LinkedIn;
                relationContact.IMAccount.Skype = contactLong.IMAccount.Skype;
                relationContact.IMAccount.Twitter = contactLong.IMAccount.Twitter;
            }
            // New PhoneNumber objects are built so the related contact does not share instances
            // with the source contact.
            var phoneNumbers = new List<PhoneNumber>();
            foreach (var item in contactLong.PhoneNumbers)
            {
                PhoneNumber phone = new PhoneNumber(item.CountryCode, item.AreaCode, item.LocalNumber, item.Extension, item.Label, item.IsDefault)
                {
                    IsSupportSMS = item.IsSupportSMS
                };
                phoneNumbers.Add(phone);
            }
            relationContact.PhoneNumbers = phoneNumbers;
            var postAddresses = new List<PostAddress>();
            foreach (var item in contactLong.PostAddresses)
            {
                var address = new PostAddress
                    (
                        item.IsDefault,
                        item.Label,
                        item.Street1,
                        item.Street2,
                        item.Street3,
                        item.Street4,
                        item.City,
                        item.Region,
                        item.Country,
                        item.Zip
                    );
                postAddresses.Add(address);
            }
            relationContact.PostAddresses = postAddresses;
            // Extension values are copied only for names listed in ContactMetas, and only when the
            // source value is not null; other keys on the related contact stay as they are.
            if (contactLong.Extension != null)
            {
                foreach (var item in contactLong.ContactMetas)
                {
                        if (contactLong.Extension.Extensions[item.Name] != null)
                        {
                            relationContact.Extension.Extensions[item.Name] = contactLong.Extension.Extensions[item.Name];
                        }
                }
            }

            ContactOps.Update(access, relationContact);

            const string onUpdateMessageImplKey = MessageConstants.Contact.OnUpdateMessageImpl;
            // Only the related contact's owner is told about this update.
            var sendUserIds = new List<Guid>{relationContact.Contact.OwnerId};
            var clientRecord = new ContactClientRecord(ContactOwnerOps.ContactFromContactId(access, relationContact.Contact.Id),
                ContactMessageType.OwnUpdated);

            var msgContactUpdate = new MessageEventArgs(MessageType.ContactMessage, clientRecord)
            {
                ToUserIds = sendUserIds
            };
            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ClusterMessagingMode"],
                                            onUpdateMessageImplKey,
                                                    msgContactUpdate);
        }

        /// <summary>
        /// Reads the InfoFlo contact plus the names of the companies that CompanyOwnerOps relates
        /// to it for the session user. The result gives the base class both the fields and the
        /// company names. A failure is logged and rethrown.
        /// </summary>
        protected override ContactSyncItem LoadEntityFromInfoFlo(AlranorContactHeaderLong headerInfoFlo)
        {
            try
            {
                using var access = Access.NewAccess("Alranor");
                var contLong = ContactOps.Read(access, headerInfoFlo.Id);
                var comIds = CompanyOwnerOps.LoadAllRelatedCompanyIds(access, sessionUserId, headerInfoFlo.Id);
                IList<string> companyNames = new List<string>();
                foreach (var id in comIds)
                {
                    var company = CompanyOwnerOps.CompanyFromCompanyId(access, id);
                    companyNames.Add(company.CompanyName);
                }
                return new ContactSyncItem
                {
                    ContactLong = contLong,
                    Id = headerInfoFlo.Id,
                    CompanyNames = companyNames,
                };
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Alranor.ContactSync.LoadEntityFromInfoFlo(access, headerInfoFlo) Error {@0}", [GetHeaderDestLog(headerInfoFlo)]);
                throw;
            }
        }

        protected override int GetAverageHeaderKeys() => 3;

        /// <summary>
        /// Flattens a contact into the owner record used in messages. The first default email is
        /// taken. The address loop has no break, so if several addresses are marked default, the
        /// last one wins. IM handles are copied only when an IM record exists.
        /// </summary>
        private ContactOwner ContactLongToContactOwner(ContactLong contactLong)
        {
            var contactOwner = new ContactOwner(contactLong.Contact);

            foreach (var email in contactLong.EmailAddresses)
            {
                if (!email.IsDefault) continue;

                contactOwner.EmailAddress = email.Email;
                break;
            }
            foreach (var address in contactLong.PostAddresses)
            {
                if (!address.IsDefault) continue;

                contactOwner.Label = address.Label;
                contactOwner.FullAddress = address.FullAddress;
                contactOwner.Street1 = address.Street1;
                contactOwner.Street2 = address.Street2;
                contactOwner.Street3 = address.Street3;
                contactOwner.Street4 = address.Street4;                
                contactOwner.City = address.City;
                contactOwner.Province = address.Region;
                contactOwner.Country = address.Country;
                contactOwner.PostalCode = address.Zip;
                contactOwner.IsDefault = address.IsDefault;
                contactOwner.PostAddressId = address.Id;
            }
            if (contactLong.IMAccount != null)
            {
                contactOwner.Skype = contactLong.IMAccount.Skype;
                contactOwner.Twitter = contactLong.IMAccount.Twitter;
                contactOwner.Facebook = contactLong.IMAccount.Facebook;
                contactOwner.LinkedIn = contactLong.IMAccount.LinkedIn;
            }

            return contactOwner;
        }

        /// <summary>
        /// Flattens a company in the same way: the first default email, the last default address,
        /// and IM handles only when an IM record is present.
        /// </summary>
        private CompanyOwner CompanyLongToCompanyOwner(CompanyLong companyLong)
        {
            var companyOwner = new CompanyOwner(companyLong.Company);

            foreach (var email in companyLong.EmailAddresses)
            {
                if (!email.IsDefault) continue;

                companyOwner.EmailAddress = email.Email;
                break;
            }
            foreach (var address in companyLong.PostAddresses)
            {
                if (!address.IsDefault) continue;

                companyOwner.Label = address.Label;
                companyOwner.FullAddress = address.FullAddress;
                companyOwner.Street1 = address.Street1;
                companyOwner.Street2 = address.Street2;
                companyOwner.Street3 = address.Street3;
                companyOwner.Street4 = address.Street4;
                companyOwner.City = address.City;
                companyOwner.Province = address.Region;
                companyOwner.Country = address.Country;
                companyOwner.PostalCode = address.Zip;
                companyOwner.IsDefault = address.IsDefault;
                companyOwner.PostAddressId = address.Id;
            }
            if (companyLong.IMAccount != null)
            {
                companyOwner.Skype = companyLong.IMAccount.Skype;
                companyOwner.Twitter = companyLong.IMAccount.Twitter;
                companyOwner.Facebook = companyLong.IMAccount.Facebook;
                companyOwner.LinkedIn = companyLong.IMAccount.LinkedIn;
            }

            return companyOwner;
        }
    }
}
