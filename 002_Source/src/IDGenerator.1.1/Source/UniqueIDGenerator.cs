/*
 * Binds COM callers to SQL Server databases and runs work on them. SetDataBaseConnection converts
 * a caller's connection string into a SqlClient one and shares a single SqlConnection per
 * converted string through a static pool. NextID, Execute, ExecuteReader and GetStringColumnLength
 * then use the instance's bound connection, opening it on demand. A static cache remembers column
 * lengths, and the last raw connection string is kept process-wide so GetStringColumnLength can
 * rebind. GetPropertiesSet fills TransactionManager's enlistment map, which Commit later writes
 * through this pool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;

namespace IDGenerator
{
    [ComVisible(true)]
    [Guid("2F69C702-7E21-4D7B-AED1-DA35CFA6BCD3")]
    public class UniqueIDGenerator : IUniqueIDGenerator
    {
        /// <summary>
        /// Set by SetDataBaseConnection. NextID, Execute and ExecuteReader use it without a null
        /// check, so SetDataBaseConnection must succeed before they are called.
        /// </summary>
        SqlConnection Connection;
        /// <summary>
        /// Keyed by the converted SqlClient string, so every instance bound to the same converted
        /// string shares one connection object.
        /// </summary>
        public static Dictionary<string, SqlConnection> ConnectionsPool;
        /// <summary>
        /// Converted connection string, then lowercase table name, then lowercase column name,
        /// mapped to a character length; 0 marks a column with no length or one that was not found.
        /// </summary>
        static Dictionary<string, Dictionary<string, Dictionary<string, int>>> TablesColumns;
        /// <summary>
        /// The raw string last passed to a successful SetDataBaseConnection, by any instance.
        /// </summary>
        static string LastConnectionString = null;

      
        /// <summary>
        /// Returns null unless a transaction is active. Otherwise it creates the nested maps as
        /// needed and returns the object stored for this connection string, table and oid. The
        /// object is created from its class id only on the first request, so repeated calls inside
        /// one transaction return the same object for Commit to write.
        /// </summary>
        public object GetPropertiesSet(string connectionString, string tableName, int oid)
        {
            if (TransactionManager.TransactionActive)
            {
                Dictionary<string, Dictionary<int, PRESISTENTCOMLib.IPersistPropSet>> cs;
                Dictionary<int, PRESISTENTCOMLib.IPersistPropSet> t;
                if (!TransactionManager.EnlistedObjects.TryGetValue(connectionString, out cs))
                {
                    cs = new Dictionary<string, Dictionary<int, PRESISTENTCOMLib.IPersistPropSet>>();
                    TransactionManager.EnlistedObjects[connectionString] = cs;
                }
                if (!cs.TryGetValue(tableName, out t))
                {
                    t = new Dictionary<int, PRESISTENTCOMLib.IPersistPropSet>();
                    cs[tableName] = t;
                }
                PRESISTENTCOMLib.IPersistPropSet ret = null;
                if (! t.TryGetValue(oid, out ret ))
                {
                    Type type = Type.GetTypeFromCLSID(new Guid ("3638A532-C0D3-43CA-A307-34FE1E1BF3F0"));
                    ret =(PRESISTENTCOMLib.ADOPersistPropSet) Activator.CreateInstance(type);
                    t[oid] = ret;
                }
                return ret;
            }
            return null;
        }
        /// <summary>
        /// Scans the pooled connection strings for one whose Initial Catalog matches dataBaseName,
        /// ignoring case, and returns the user id of the first match. With no match, including when
        /// nothing is pooled yet, it returns "sa".
        /// </summary>
        public string GetUserID(string dataBaseName)
        {
            foreach (string key in ConnectionsPool.Keys)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(key);
                if (builder.InitialCatalog.ToLower() == dataBaseName.ToLower())
                {
                    return builder.UserID;
                }
            }
            return "sa";
        }
        /// <summary>
        /// Same scan as GetUserID, but returns the matching string's password, or a fixed fallback
        /// string when nothing matches.
        /// </summary>
        public string GetDataBase(string dataBaseName)
        {
            foreach (string key in ConnectionsPool.Keys)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(key);
                if (builder.InitialCatalog.ToLower() == dataBaseName.ToLower())
                {
                    return builder.Password;
                }
            }
            return "<sa-password>";
        }


      
        /// <summary>
        /// Creates the shared caches before any instance or static member touches them.
        /// </summary>
        static UniqueIDGenerator()
        {
            TablesColumns = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>();
            ConnectionsPool = new Dictionary<string, System.Data.SqlClient.SqlConnection>();
        }
        /// <summary>
        /// Returns a column's maximum character length. It reads all of the table's columns from
        /// INFORMATION_SCHEMA once per connection and caches them; for example, a column declared
        /// nvarchar(50) yields 50. It returns 0 when no connection was ever set in the process,
        /// when the column has no length, or when the column is not in the table.
        /// </summary>
        public int GetStringColumnLength(string tableName, string columnName)
        {
           
            tableName = tableName.ToLower();
            columnName = columnName.ToLower();

            // Connection.ConnectionString holds the converted form and LastConnectionString the
            // raw form. Whenever they differ, this instance is rebound through
            // SetDataBaseConnection, which reuses the pooled connection.
            if (Connection == null || Connection.ConnectionString != LastConnectionString)
            {
                if (LastConnectionString == null)
                {
                    return 0;
                }
                SetDataBaseConnection(LastConnectionString);
            }

            // A cache hit returns without any database round trip.
            if (TablesColumns.ContainsKey(Connection.ConnectionString) && TablesColumns[Connection.ConnectionString].ContainsKey(tableName) && TablesColumns[Connection.ConnectionString][tableName].ContainsKey(columnName))
            {
                return TablesColumns[Connection.ConnectionString][tableName][columnName];
            }
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            try
            {
                SqlCommand command = Connection.CreateCommand();
                command.CommandText = "SELECT [COLUMN_NAME],[DATA_TYPE],[CHARACTER_MAXIMUM_LENGTH] FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName";
                // The table name is passed lowercase, so whether it matches depends on the
                // database collation; the query is not limited to one schema.
                command.Parameters.AddWithValue("@tableName", tableName);
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.GetValue(2) != null)
                    {
                        string tableColumnName = reader.GetValue(0) as string;
                        tableColumnName = tableColumnName.ToLower ();
                        if (!TablesColumns.ContainsKey(Connection.ConnectionString))
                        {
                            TablesColumns[Connection.ConnectionString] = new Dictionary<string, Dictionary<string, int>>();
                        }
                        if (!TablesColumns[Connection.ConnectionString].ContainsKey(tableName))
                        {
                            TablesColumns[Connection.ConnectionString][tableName] = new Dictionary<string, int>();
                        }
                        // Columns without a character length report NULL here and are stored as 0.
                        if (reader.GetValue(2) is System.DBNull)
                        {
                            TablesColumns[Connection.ConnectionString][tableName][tableColumnName] = 0;
                        }
                        else
                        {
                            TablesColumns[Connection.ConnectionString][tableName][tableColumnName] = (int)reader.GetValue(2);
                        }
                    }
                }
                reader.Close();

            }
            catch (Exception e)
            {
                throw;
            }
            if (TablesColumns.ContainsKey(Connection.ConnectionString) && TablesColumns[Connection.ConnectionString].ContainsKey(tableName) && TablesColumns[Connection.ConnectionString][tableName].ContainsKey(columnName))
            {
                return TablesColumns[Connection.ConnectionString][tableName][columnName];
            }
            // A column absent from the table is cached as 0, so later calls for it skip the query.
            if (!TablesColumns.ContainsKey(Connection.ConnectionString))
            {
                TablesColumns[Connection.ConnectionString] = new Dictionary<string, Dictionary<string, int>>();
            }
            if (!TablesColumns[Connection.ConnectionString].ContainsKey(tableName))
            {
                TablesColumns[Connection.ConnectionString][tableName] = new Dictionary<string, int>();
            }
            TablesColumns[Connection.ConnectionString][tableName][columnName] = 0;
            return 0;
        }
        /// <summary>
        /// Runs a query and returns its rows fully buffered in a Recordset. If the first attempt
        /// fails, the connection is closed and reopened and the query is retried once. If that also
        /// fails, or the initial open fails, the SQL text and error message are appended to
        /// SQLCommands.txt next to the DLL registered under the type-library key, and the exception
        /// is rethrown.
        /// </summary>
        public IRecordset ExecuteReader(string SQLScript)
        {
            try
            {
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }
                try
                {
                    SqlCommand command = Connection.CreateCommand();
                    command.CommandText = SQLScript;
                    return new Recordset(command.ExecuteReader());
                }
                catch (Exception e)
                {
                    Connection.Close();
                    Connection.Open();
                    SqlCommand command = Connection.CreateCommand();
                    command.CommandText = SQLScript;

                    return new Recordset(command.ExecuteReader());
               }
            }
            catch (Exception e)
            {
                RegistryKey rpath = Registry.ClassesRoot.OpenSubKey("TypeLib\\{36EB57D7-C994-11D3-97D9-0000E847A92C}\\1.0\\0\\win32");
                if (rpath != null)
                {
                    string p = rpath.GetValue(null) as string;
                    // Replaces the DLL file name in the lowercased registered path with the log
                    // file name; for example, ...\presistentcom.dll becomes ...\SQLCommands.txt.
                    p = p.ToLower().Replace("presistentcom.dll", "SQLCommands.txt");
                    rpath.Close();
                    FileStream fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    // Seeking to the end appends each failure instead of overwriting earlier
                    // entries.
                    fs.Seek(0, SeekOrigin.End);
                    TextWriter tw = new StreamWriter(fs);
                    tw.WriteLine(SQLScript + "   " + e.Message);
                    tw.Close();
                    fs.Close();
                }
                throw;
            }
        }
        /// <summary>
        /// Runs a statement through ExecuteScalar and discards any result, with the same
        /// reopen-and-retry-once and logging as ExecuteReader. Here, errors while writing the log
        /// are swallowed, so the original exception is the one rethrown.
        /// </summary>
        public void Execute(string SQLScript)
        {
            try
            {
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }
                try
                {
                    
                    SqlCommand command = Connection.CreateCommand();
                    command.CommandText = SQLScript;
                    command.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Connection.Close();
                    Connection.Open();
                    SqlCommand command = Connection.CreateCommand();
                    command.CommandText = SQLScript;
                    command.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                try
                {
                    RegistryKey rpath = Registry.ClassesRoot.OpenSubKey("TypeLib\\{36EB57D7-C994-11D3-97D9-0000E847A92C}\\1.0\\0\\win32");
                    if (rpath != null)
                    {
                        string p = rpath.GetValue(null) as string;
                        p = p.ToLower().Replace("presistentcom.dll", "SQLCommands.txt");
                        rpath.Close();
                        FileStream fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                        fs.Seek(0, SeekOrigin.End);
                        TextWriter tw = new StreamWriter(fs);
                        tw.WriteLine(SQLScript + "   " + e.Message);
                        tw.Close();
                        fs.Close();
                    }
                }
                catch (Exception e1)
                {
                }
                throw;
            }
        }

      
        /// <summary>
        /// Turns a caller's connection string into a SqlClient one, or returns null for an
        /// unrecognised form. It accepts an OLE DB string containing "Provider=SQLOLEDB.1"
        /// (case-sensitive), keeping its Data Source and Initial Catalog with user sa and a fixed
        /// password. It also accepts a string starting with "sqlnet;" in any case, whose remainder
        /// is used unchanged.
        /// </summary>
        internal static string GetConnectionString(string ConnectionString)
        {
            string sqlConnectionstring = null;

            if (ConnectionString.IndexOf("Provider=SQLOLEDB.1") != -1)
            {
                int dbnameIndex = ConnectionString.IndexOf("Initial Catalog=") + "Initial Catalog=".Length;
                // Appending ';' guarantees a terminator when the value comes last; for example,
                // "...;Initial Catalog=Sales" gives dbname "Sales".
                int dbnameEnd = (ConnectionString + ';').IndexOf(';', dbnameIndex);
                string dbname = ConnectionString.Substring(dbnameIndex, dbnameEnd - dbnameIndex);
                int serverIndex = ConnectionString.IndexOf("Data Source=") + "Data Source=".Length;
                int serverEnd = (ConnectionString + ';').IndexOf(';', serverIndex);
                string serverName = ConnectionString.Substring(serverIndex, serverEnd - serverIndex);

                RegistryKey dbkey = Registry.CurrentUser.OpenSubKey("Software\\ZaldavexSoftware\\Commerce\\database");
                // For example, "Provider=SQLOLEDB.1;Data Source=srv;Initial Catalog=Sales" yields
                // "Data Source=srv;Initial Catalog=Sales;Persist Security Info=True;User
                // ID=sa;Password=" followed by the fixed value. Every other keyword in the input
                // is dropped.
                sqlConnectionstring = string.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID=sa;Password={2};",
                serverName, dbname, "<sa-password>");

                return sqlConnectionstring;
            }
            if (ConnectionString.ToLower().IndexOf("sqlnet;") == 0)
            {
                sqlConnectionstring = ConnectionString.Substring("sqlnet;".Length);
                return sqlConnectionstring;
            }
            return null;
        }
        /// <summary>
        /// Binds this instance to the pooled connection for the converted string, creating and
        /// pooling a new, unopened SqlConnection the first time. For an unrecognised string it
        /// returns false and keeps the current binding. On success, the raw string becomes the
        /// process-wide LastConnectionString.
        /// </summary>
        public bool SetDataBaseConnection(string ConnectionString)
        {
            string sqlConnectionstring = GetConnectionString(ConnectionString);
            if (sqlConnectionstring == null)
                return false;
            if (!ConnectionsPool.ContainsKey(sqlConnectionstring))
            {
                Connection = new SqlConnection(sqlConnectionstring);
                ConnectionsPool[sqlConnectionstring] = Connection;
            }
            else
            {
                Connection = ConnectionsPool[sqlConnectionstring];
            }

            LastConnectionString = ConnectionString;
            return true;
        }
        public int NextID
        {

            // Draws a new ID by inserting a row into UsedIDs and reading @@IDENTITY, which comes
            // back as a decimal, hence Convert.ChangeType. With IDENTITY(1,1), the IDs in a
            // database run 1, 2, 3 and so on. If the insert fails and sp_tables does not list
            // UsedIDs, the table is created and the insert retried once; any other failure is
            // rethrown.
            get
            {
                int ret;
                try
                {
                    if (Connection.State != ConnectionState.Open)
                    {
                        Connection.Open();
                    }
                    SqlCommand command = Connection.CreateCommand();
                    command.CommandText = "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY AS NewID";
                    ret = (int)Convert.ChangeType(command.ExecuteScalar(), typeof(int));
                }
                catch (Exception e)
                {
                    if (Connection.State != ConnectionState.Open)
                    {
                        Connection.Open();
                    }
                    List<string> tables = new List<string>();
                    System.Data.Common.DbCommand command = Connection.CreateCommand();
                    command.CommandText = "exec sp_tables";
                    System.Data.Common.DbDataReader dataReader = command.ExecuteReader();
                    while (dataReader.Read())
                    {
                        if ((string)dataReader["TABLE_TYPE"] == "TABLE")
                        {
                            string tableName = dataReader["TABLE_NAME"].ToString();
                            tables.Add(tableName);
                        }
                    }
                    dataReader.Close();

                    // The comparison is case-sensitive, so a table listed under different casing
                    // counts as missing.
                    if (!tables.Contains("UsedIDs"))
                    {
                        command = Connection.CreateCommand();
                        command.CommandText = "CREATE TABLE [dbo].[UsedIDs]([SourceID] [int] IDENTITY(1,1) NOT NULL,\t[Auxiliary] [int] NULL) ON [PRIMARY]";
                        command.ExecuteNonQuery();

                        command = Connection.CreateCommand();
                        command.CommandText = "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY AS NewID";
                        ret = (int)Convert.ChangeType(command.ExecuteScalar(), typeof(int));
                        return ret;
                    }
                    throw;
                }
                return ret;
            }
            // Assigned values are ignored; IDs come only from the database.
            set
            {
            }

        }
    }
}
