/*
 * Helpers for the Alranor sync. They read and rewrite the "AlranorContext" connection string in an
 * XML object file. They add or remove a category on a contact, adjusting contact sharing and the
 * contact's business entity list. They also post change messages to the "ItemChangesTopic" topic
 * on per-type queues. The category helpers update the ContactLong passed in and return it, and the
 * update message reads its SharedToUsers, so SetCategory is expected to run before
 * SendUpdateContactMessage for the recipient list to include the new shares.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using ContactOps = PELDEBEX.ServerCluster.Entity.ContactOps;

    public static class AlranorUtils
    {
        #region Private Constants

        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns null when the file cannot be loaded, has no root, or has no usable
        /// "AlranorContext" entry; the error is logged instead of thrown.
        /// </summary>
        public static string ReadConnectionString(string objectXmlFile)
        {
            try
            {
                var xdoc = XDocument.Load(objectXmlFile);

                if (xdoc.Root != null)
                {
                    // A bare "add" name would not match elements in the root's default namespace,
                    // so the namespace is prefixed. When the root has none, the namespace is empty
                    // and the plain name matches.
                    var xmlns = xdoc.Root.GetDefaultNamespace();

                    // Single throws when zero or several "add" elements are named "AlranorContext",
                    // which lands in the catch and yields null.
                    return xdoc.Descendants(xmlns + "add")
                                .Single(e => e.Attribute("name")?.Value == "AlranorContext")
                                .Attribute("connectionString")?.Value;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error reading connection string");
            }
            return null;
        }

        public static void WriteConnectionString(string objectXmlFile, string connectionString)
        {
            // Unlike ReadConnectionString, load and lookup errors are not caught here and
            // propagate to the caller.
            var xdoc = XDocument.Load(objectXmlFile);

            if (xdoc.Root != null)
            {
                var xmlns = xdoc.Root.GetDefaultNamespace();

                // The matching entry must already have a connectionString attribute; its value is
                // replaced in place. A document without a root is left unsaved.
                xdoc.Descendants(xmlns + "add")
                            .Single(e => e.Attribute("name")?.Value == "AlranorContext")
                            .Attribute("connectionString").Value = connectionString;

                xdoc.Save(objectXmlFile);
            }
        }

        public static ContactLong SetCategory(Access access, Guid categoryId, ContactLong contactLong)
        {
            var contactId = contactLong.Contact.Id;

            // The relation is inserted before the category is read, and regardless of whether the
            // category has any shares.
            EntityRelationOps.Insert(access, EntityType.Category, categoryId, EntityType.Contact, contactId, EntityRelationType.Categories);

            var categoryLong = CategoryOps.Read(access, categoryId);

            var sharedToUserIds = new List<Guid>();

            // The category owner is considered only inside this block. If the category is shared
            // with nobody, no shares are inserted and SharedToUsers becomes empty.
            if (categoryLong.SharedToUsers.Count > 0)
            {
                foreach (var sharedToUserId in categoryLong.SharedToUsers)
                {
                    if (sharedToUserId == contactLong.Contact.OwnerId)
                        continue;

                    sharedToUserIds.Add(sharedToUserId);

                    ContactSharingOps.InsertShare(access, sharedToUserId, categoryId, contactId);
                }

                // Example: category shared with {A, O}, contact owner O, category owner C. O is
                // skipped, A is shared, then C is added, giving [A, C].
                if (categoryLong.Category.OwnerId != contactLong.Contact.OwnerId)
                {
                    sharedToUserIds.Add(categoryLong.Category.OwnerId);

                    ContactSharingOps.InsertShare(access, categoryLong.Category.OwnerId, categoryId, contactId);
                }
            }

            // SharedToUsers is replaced, not merged, with the users shared in this call.
            contactLong.SharedToUsers = sharedToUserIds;

            var entity = new Object.Entity
            {
                EntityType = EntityType.Category,
                Id = categoryId
            };

            if (contactLong.BusinessEntities == null)
            {
                contactLong.BusinessEntities = new List<Object.Entity> {entity};
            }
            else
            {
                // The category entity is appended without checking whether it is already present.
                contactLong.BusinessEntities.Add(entity);
            }

            return contactLong;
        }

        public static ContactLong UnsetCategory(Access access, Guid categoryId, ContactLong contactLong)
        {
            var contactId = contactLong.Contact.Id;

            EntityRelationOps.Delete(access, EntityType.Category, categoryId, EntityType.Contact, contactId, EntityRelationType.Categories);

            ContactSharingOps.RemoveShare(access, categoryId, contactId);

            var entity = new Object.Entity
            {
                EntityType = EntityType.Category,
                Id = categoryId
            };

            // Removal relies on Entity's own equality to match this new instance. A null list is
            // left null.
            contactLong.BusinessEntities?.Remove(entity);

            return contactLong;
        }

        public static void SendUpdateContactMessage(Access access, ContactLong contactLong, Guid ownerId)
        {
            var contactOwner = ContactOps.ContactFromContactId(access, contactLong.Contact.Id);

            // Messages are sent only for contacts whose ContactSystemId is Guid.Empty; otherwise
            // the method does nothing.
            if (contactOwner.ContactSystemId == Guid.Empty)
            {
                var contactClientRecord = new ContactClientRecord(contactOwner, ContactMessageType.Update);

                const string queueName = "ItemChanges:Contacts";
                var sharedToUserIds = ContactOps.GetRelatedUserId(access, contactOwner.ContactId);
                var updatedUserIds = contactLong.SharedToUsers;

                var allUserIds = new List<Guid>();
                // ToDictionary throws if GetRelatedUserId returns the same id twice. Later
                // additions are deduplicated by the ContainsKey checks.
                var hashtableAllUserIds = sharedToUserIds.ToDictionary(userId => userId, userId => userId);

                // Example: related users {O, A}, SharedToUsers {A, B}, owner O gives recipients O,
                // A and B, each once.
                foreach (var userId in updatedUserIds)
                {
                    if (!hashtableAllUserIds.ContainsKey(userId))
                    {
                        hashtableAllUserIds.Add(userId, userId);
                    }
                }

                // The owner always has a relation to the contact object so will be in the shared_to list but just in case...
                if (!hashtableAllUserIds.ContainsKey(ownerId))
                {
                    hashtableAllUserIds.Add(ownerId, ownerId);
                }

                allUserIds.AddRange(hashtableAllUserIds.Keys);

                var msg = new MessageEventArgs(MessageType.ContactClientRecord, contactClientRecord)
                          {
                              ToUserIds = allUserIds
                          };

                ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ItemChangesTopic"], queueName, msg);

                // The logged count is the size of SharedToUsers, not of the recipient list
                // actually sent.
                Logger.LogDebug("[{ID}]: SendUpdateContactMessage {COUNT}", contactLong.Contact.Id, contactLong.SharedToUsers.Count);
            }
        }

        public static void SendNewCompanyRelationMessage(EntityRelation entityRelation, IList<Guid> sharedToUserIds, Guid ownerId)
        {
            const string queueName = "ItemChanges:Companies";

            var companyClientRecord = new CompanyClientRecord(null, CompanyMessageType.AddEntityRelation, entityRelation);

            var msg = new MessageEventArgs(MessageType.CompanyClientRecord, companyClientRecord)
                      {
                          ToUserIds = new List<Guid>(sharedToUserIds) { ownerId}
                      };

            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ItemChangesTopic"], queueName, msg);
        }

        public static void SendNewCategoryRelationMessage(EntityRelation entityRelation, IList<Guid> sharedToUserIds, Guid ownerId)
        {
            const string queueName = "ItemChanges:Categories";

            // No category record is passed, only the relation being added.
            var categoryClientRecord = new CategoryClientRecord(null, CategoryMessageType.AddEntityRelation, entityRelation);

            var msg = new MessageEventArgs(MessageType.CategoryClientRecord, categoryClientRecord)
                      {
                          ToUserIds = new List<Guid>(sharedToUserIds) { ownerId }
                      };

            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ItemChangesTopic"], queueName, msg);
        }

        public static void SendRemoveCategoryRelationMessage(EntityRelation entityRelation, IList<Guid> sharedToUserIds, Guid ownerId)
        {
            const string queueName = "ItemChanges:Categories";

            var categoryClientRecord = new CategoryClientRecord(null, CategoryMessageType.RemoveEntityRelation, entityRelation);

            // Like the add messages, recipients are the shared users plus the owner, with no
            // deduplication.
            var allUserIds = new List<Guid>(sharedToUserIds) { ownerId };

            var msg = new MessageEventArgs(MessageType.CategoryClientRecord, categoryClientRecord)
                      {
                          ToUserIds = allUserIds
                      };

            ProcessMessage.SendMessage(ConfigurationManager.AppSettings["ItemChangesTopic"], queueName, msg);

            Logger.LogDebug("// Send remove Category Relation to Right Type: [{TYPE}], Right Id:[{ID}] to user id -> [{USERID}] // ", entityRelation.LeftType, entityRelation.LeftId, entityRelation.RightType, entityRelation.RightId);
        }

        #endregion
    }
}
