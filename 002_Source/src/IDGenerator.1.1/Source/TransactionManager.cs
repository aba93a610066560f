/*
 * Keeps one process-wide transaction in static state. StartTransaction raises the flag and empties
 * the enlistment map. While the flag is up, UniqueIDGenerator.GetPropertiesSet adds one
 * property-set object per connection string, table and oid. Commit turns each of those objects
 * into an SQL command and runs it on the pooled connection.
 */
using System;
using System.Data.SqlClient;
using PRESISTENTCOMLib;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IDGenerator
{
    [Guid("84360070-EF2D-4788-9165-8B595A2BFADE"), ComVisible(true)]
    public class TransactionManager :ITransactionManager
    {
        public static bool TransactionActive = false;
        /// <summary>
        /// Keyed by the caller's raw connection string, then by table name, then by object id.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<int, IPersistPropSet>>> EnlistedObjects = new Dictionary<string, Dictionary<string, Dictionary<int, IPersistPropSet>>>();    
        #region ITransactionManager Members

        public void StartTransaction()
        {
            TransactionActive = true;
            EnlistedObjects.Clear ();
        }

        public void Commit()
        {
            TransactionActive = false;
            foreach (string connectionString in EnlistedObjects.Keys)
            {
                // The raw key is converted with GetConnectionString to find the SqlConnection that
                // SetDataBaseConnection pooled. That entry must exist and the connection must
                // already be open, because it is not opened here.
                SqlConnection connection = UniqueIDGenerator.ConnectionsPool[UniqueIDGenerator.GetConnectionString (connectionString)];
                foreach (string tableName in EnlistedObjects[connectionString].Keys)
                {
                    foreach (int oid in EnlistedObjects[connectionString][tableName].Keys)
                    {

                        try
                        {
                            IPersistPropSet set = EnlistedObjects[connectionString][tableName][oid];

                            string execCommand = set.GetSqlCommand(2, "MSSQL");
                            execCommand = execCommand.Replace("[TABLENAME]", tableName);
                            // Each command targets one row. For example, oid 42 appends " WHERE
                            // IntOID = 42", after [TABLENAME] has been replaced with the table
                            // key.
                            execCommand = execCommand+ " WHERE IntOID = " + oid.ToString();
                            SqlCommand command = connection.CreateCommand();
                            command.CommandText = execCommand;
                            command.ExecuteNonQuery();

                        }
                        catch (Exception e)
                        {
                            // A failure stops every remaining command. The flag is already cleared
                            // but the map is not, so the next StartTransaction is what empties it.
                            throw;
                        }


                    }

                }
            }
            EnlistedObjects.Clear();
        }

        #endregion
    }
}
