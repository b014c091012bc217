/*
 * Links a dropped file to the project it concerns, for the shared loop in DocumentSyncBase. The
 * bracketed ticket text in the file name is looked up through ProjectOps. The project's owner is
 * returned as the user, the project as the entity and its name as the title.
 */
using System;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    public class ProjectDocumentSync : DocumentSyncBase
    {
        public ProjectDocumentSync(IDocumentSaveService documentSaveService) : base(documentSaveService)
        {
        }

        public override string HandledEntityType => "Project";

        protected override (Guid authorizedUserGuid, PELDEBEX.ServerCluster.Object.Entity entity, string relatedToTitle) GetRelatedInfoBasedOnFileName(string fileName)
        {
            using (Access access = Access.NewAccess("alranor.xml"))
            {
                string ticketId = GetTicketId(fileName);
                // A name with no bracket pair throws here; the sync loop catches it and moves the
                // file to Error.
                if (string.IsNullOrWhiteSpace(ticketId))
                    throw new ApplicationException("Wrong format [Ticket ID is not found in the file name.]");

                // The lookup receives the ticket id with its brackets, as GetTicketId returns it.
                ProjectShort p = ProjectOps.ProjectFromTicketId(access, ticketId);
                if (p == null)
                    throw new ApplicationException("Project cannot be found with Ticket Id:" + ticketId);

                Guid authorizedUserGuid = p.OwnerId;
                PELDEBEX.ServerCluster.Object.Entity entity = new PELDEBEX.ServerCluster.Object.Entity
                {
                    EntityType = PELDEBEX.ServerCluster.Object.EntityType.Project,
                    Id = p.Id,
                };
                return (authorizedUserGuid, entity, relatedToTitle: p.Name);
            }
        }

        /// <summary>
        /// Returns the text from the first "[" through the next "]", both included, using an
        /// ordinal match. It returns an empty string when no "]" follows the first "[".
        /// </summary>
        internal string GetTicketId(string path)
        {
            string result = string.Empty;
            string fileName = System.IO.Path.GetFileName(path);
            if (fileName == null) return result;

            int index = fileName.IndexOf("[", StringComparison.Ordinal);
            if (index > -1)
            {
                int end = fileName.IndexOf("]", index + 1, StringComparison.Ordinal);
                if (end > -1)
                {
                    // For "doc [T-77].pdf", index is 4 and end is 9, so Substring(4, 6) gives
                    // "[T-77]"; even "[]" is non-empty and passes the check above.
                    result = fileName.Substring(index, end - index + 1);
                }
            }

            return result;
        }
    }
}
