/*
 * Links a dropped file to the contact it concerns, so that the shared loop in DocumentSyncBase can
 * store the file under that contact. The client id is cut from the file name and looked up in the
 * Alranor database. The contact's owner is returned as the user and the contact's full name as the
 * title.
 */
using System;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    public class ContactDocumentSync : DocumentSyncBase
    {
        public ContactDocumentSync(IDocumentSaveService documentSaveService) : base(documentSaveService)
        {
        }

        public override string HandledEntityType => "Contact";

        protected override (Guid authorizedUserGuid, PELDEBEX.ServerCluster.Object.Entity entity, string relatedToTitle) GetRelatedInfoBasedOnFileName(string fileName)
        {
            using (Access access = Access.NewAccess("alranor.xml"))
            {
                string clientId = GetClientId(fileName);
                // A name without "[I-", or with "[I-]", ends here; the sync loop catches this and
                // moves the file to Error.
                if (string.IsNullOrWhiteSpace(clientId))
                    throw new ApplicationException("Wrong format [Client ID is not found in the file name.]");
                ContactUtils.ContactInfo c = ContactUtils.GetContactInfoFromClientId(access, clientId);
                if (c == null)
                    throw new ApplicationException("Contact cannot be found with Client ID:" + clientId);
                Guid ownerId = c.OwnerId;
                PELDEBEX.ServerCluster.Object.Entity entity = new PELDEBEX.ServerCluster.Object.Entity
                {
                    EntityType = EntityType.Contact,
                    Id = c.Id,
                };
                return (ownerId, entity, relatedToTitle: c.FirstName + " " + c.LastName);
            }
        }

        internal string GetClientId(string path)
        {
            string result = string.Empty;
            string fileName = System.IO.Path.GetFileName(path);
            if (fileName == null) return result;

            int index = fileName.IndexOf("[I-", StringComparison.OrdinalIgnoreCase);
            if (index > -1)
            {
                int end = fileName.IndexOf("]", index + 1, StringComparison.OrdinalIgnoreCase);
                if (end > -1)
                {
                    // Takes the text between "[I-" and the next "]": for "scan [I-1234].pdf",
                    // index is 5 and end is 12, so Substring(8, 4) gives "1234".
                    result = fileName.Substring(index + 3, end - index - 3);
                }
            }

            return result;
        }
    }
}
