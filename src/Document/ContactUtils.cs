/*
 * Finds one live contact by client id for the document sync. The query joins Contact to Object so
 * that contacts marked deleted are skipped, and the first returned row is copied into a
 * ContactInfo. No row yields null, which ContactDocumentSync turns into an error.
 */
using System;
using System.Data;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// Lookups against the Alranor contact tables.
    /// </summary>
    public static class ContactUtils
    {
        /// <summary>
        /// Plain holder for the four columns the sync needs; a column that is NULL leaves its
        /// default, Guid.Empty or null.
        /// </summary>
        [Serializable]
        public class ContactInfo
        {
            private Guid _id;
            private Guid _ownerId;
            private string _firstName;
            private string _lastName;

            public Guid Id
            {
                get => _id;
                set => _id = value;
            }

            public Guid OwnerId
            {
                get => _ownerId;
                set => _ownerId = value;
            }

            public string FirstName
            {
                get => _firstName;
                set => _firstName = value;
            }

            public string LastName
            {
                get => _lastName;
                set => _lastName = value;
            }

        }

        public static ContactInfo GetContactInfoFromClientId(Access access, string clientId)
        {
            Parameters parameters = new Parameters();
            parameters.Add("@clientid", clientId);
            // The reader used below is taken from the connection after this query runs, so the
            // query must come first.
            access.Query(@"select * from Contact c inner join Object o on o.id = c.Id where o.[IsDeleted] = 0 and c.ClientId = @clientid ", parameters, 30); /* For Alranor database */

            using (IDataReader sqlDataReader = access.Connection.ADOReader)
            {
                // Returning inside the loop means only the first row counts: if several live
                // contacts share a client id, the one the database returns first wins, and the
                // using block still disposes the reader.
                while (sqlDataReader.Read())
                {
                    ContactInfo ret = new ContactInfo();
                    if (sqlDataReader["Id"] != DBNull.Value)
                    {
                        ret.Id = (Guid)sqlDataReader["Id"];
                    }
                    if (sqlDataReader["OwnerId"] != DBNull.Value)
                    {
                        ret.OwnerId = (Guid)sqlDataReader["OwnerId"];
                    }
                    if (sqlDataReader["FirstName"] != DBNull.Value)
                    {
                        ret.FirstName = sqlDataReader["FirstName"] as string;
                    }
                    if (sqlDataReader["LastName"] != DBNull.Value)
                    {
                        ret.LastName = sqlDataReader["LastName"] as string;
                    }
                    return ret;
                }
            }

            return null;
        }

    }
}
