/*
 * Brings a database table in line with a column list built in memory. Callers set TableName and
 * ConnectionData, describe columns with AddColumn and RemoveColumn, then call UpDate. If the table
 * is missing, UpDate creates the support tables, then the table with every listed column, and
 * registers an OrgSource row for it. If the table exists, UpDate adds only the listed columns it
 * lacks, using ALTER TABLE. The current schema is read through sp_tables, INFORMATION_SCHEMA and
 * sp_columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using PRESISTENTCOMLib;
using Microsoft.Win32;

namespace IDGenerator
{
    [Guid("49CAE849-84CB-4658-9545-453D1D6E2761")]
    [ComVisible(true)]
    public class Table : ITable
    {
        /// <summary>
        /// A column as it exists in the database, as read by RetrieveTableColumns.
        /// </summary>
        public class ColumnData
        {
            public string Name;
            public string TypeName;
            public int Length;
            public bool Nullable;
            public bool Identity;
            public int IdentityIncrement;
            public ColumnData(string name, string typeName, int length, bool nullable, bool identity, int identityIncrement)
            {
                this.Name = name;
                this.TypeName = typeName;
                this.Length = length;
                this.Nullable = nullable;
                this.Identity = identity;
                this.IdentityIncrement = identityIncrement;
            }
        }
        /// <summary>
        /// A column requested through AddColumn; a Size of 0 or less means no length is written in
        /// the DDL.
        /// </summary>
        class DataColumn
        {
            public string ColumnName;
            public string ColumnType;
            public int Size;
            public bool IsPrimaryKey;
        }
        /// <summary>
        /// Keyed by lowercase column name, so names that differ only in case replace each other.
        /// </summary>
        Dictionary<string, DataColumn> Columns = new Dictionary<string, DataColumn>();
        private string _TableName;
        public string TableName
        {
            set { _TableName = value; }
            get { return _TableName; }
        }
        /// <summary>
        /// Adding a name that is already present, in any case, replaces its earlier definition.
        /// </summary>
        public void AddColumn(string columnName, string columnType, int size, bool isPrimaryKey)
        {
            this.Columns[columnName.ToLower()] = new Table.DataColumn
          {
              ColumnName = columnName,
              ColumnType = columnType,
              Size = size,
              IsPrimaryKey = isPrimaryKey
          };
        }
        /// <summary>
        /// Removing a name that is not listed does nothing.
        /// </summary>
        public void RemoveColumn(string columnName)
        {
            columnName = columnName.ToLower();
            this.Columns.Remove(columnName);
        }
        /// <summary>
        /// Works on a new SqlConnection of its own, not the UniqueIDGenerator pool; GetTablesNames
        /// opens it and the normal return paths close it. Existing columns missing from the list
        /// are never dropped. Columns already present are never altered, even when their type or
        /// size differs from the list.
        /// </summary>
        public void UpDate(string sourceid, string sourcename, string factoryclass)
        {
            string connstr = this.ConnectionData.ConnectionString;
            // A leading "sqlnet;" in any case is stripped; any other string goes to SqlConnection
            // as it stands.
            if ((this.ConnectionData.ConnectionString.ToLower().IndexOf("sqlnet;") == 0))
            {
                connstr = this.ConnectionData.ConnectionString.Substring("sqlnet;".Length);
            }
            SqlConnection connection = new SqlConnection(connstr);

            bool found = false;

            foreach (string tableNameS in GetTablesNames(connection))
            {
                // Both sides are compared in lowercase, since GetTablesNames returns lowercase
                // names.
                if (tableNameS.ToLower() == this._TableName.ToLower())
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                CreateSysTables(connection);
                string command = null;
                // Columns are written in dictionary order. For example, id int as primary key plus
                // name nvarchar with size 50 on table T give "CREATE TABLE T(id int CONSTRAINT
                // ConstT PRIMARY KEY ,name nvarchar(50))".
                foreach (KeyValuePair<string, DataColumn> pair in this.Columns)
                {
                    if (command == null)
                    {
                        command = "CREATE TABLE " + this.TableName + "(";
                    }
                    else
                    {
                        command += ",";
                    }
                    command = command + pair.Value.ColumnName + " " + pair.Value.ColumnType;
                    if (pair.Value.Size > 0)
                    {
                        command = command + "(" + pair.Value.Size.ToString() + ")";
                    }
                    if (pair.Value.IsPrimaryKey)
                    {
                        // The constraint name is Const followed by the table name, so each table
                        // gets its own constraint name.
                        command += string.Format(" CONSTRAINT Const{0} PRIMARY KEY ", this._TableName);
                    }
                }
                command += ")";
                SqlCommand sqlCommand = connection.CreateCommand();
                sqlCommand.CommandText = command;
                sqlCommand.ExecuteNonQuery();
                // The OrgSource row is looked up by the table name but inserted with the sourceid,
                // sourcename and factoryclass arguments. So a row is inserted only when no
                // existing SourceName equals the table name, and null arguments are stored as
                // empty strings.
                string commandText = "SELECT count(*) as rowscount FROM OrgSource WHERE SourceName = @sourceName";
                sqlCommand = connection.CreateCommand();
                sqlCommand.CommandText = commandText;
                sqlCommand.Parameters.AddWithValue("@sourceName", this._TableName ?? string.Empty);
                SqlDataReader reader = sqlCommand.ExecuteReader();
                reader.Read();
                int rowscounts = (int)reader["rowscount"];
                reader.Close();
                if (rowscounts == 0)
                {
                    commandText = "INSERT INTO orgsource (sourceid, sourcename, factoryclass) VALUES     (@sourceid, @sourcename, @factoryclass)";
                    sqlCommand = connection.CreateCommand();
                    sqlCommand.CommandText = commandText;
                    sqlCommand.Parameters.AddWithValue("@sourceid", sourceid ?? string.Empty);
                    sqlCommand.Parameters.AddWithValue("@sourcename", sourcename ?? string.Empty);
                    sqlCommand.Parameters.AddWithValue("@factoryclass", factoryclass ?? string.Empty);
                    sqlCommand.ExecuteNonQuery();

                }
                connection.Close();
                return;
            }

            // Existing columns are subtracted from a copy of the requested ones, matching names
            // case-insensitively, so the in-memory list itself stays unchanged. If nothing
            // remains, the table is left as it is.
            List<ColumnData> existingColumns = RetrieveTableColumns(TableName, connection);

            Dictionary<string, DataColumn> cols = new Dictionary<string, DataColumn>(Columns);
            foreach (ColumnData existingCol in existingColumns)
            {
                cols.Remove(existingCol.Name.ToLower());
            }
            if (cols.Count == 0)
            {
                connection.Close();
                return;
            }

            try
            {
                // Builds one ALTER TABLE with a comma-separated ADD list, and primary-key flags
                // are not written. For example, adding note varchar with size 200 to T gives
                // "ALTER TABLE T  ADD note varchar(200)".
                string command = null;
                foreach (KeyValuePair<string, DataColumn> pair in cols)
                {
                    if ((command == null))
                    {
                        command = "ALTER TABLE " + this.TableName + "  ADD ";
                    }
                    else
                    {
                        command += ",";
                    }
                    command = command + pair.Value.ColumnName + " " + pair.Value.ColumnType;
                    if (pair.Value.Size > 0)
                    {
                        command = command + "(" + pair.Value.Size.ToString() + ")";
                    }
                }
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates whichever of UsedIDs, RemovedIDs, RelationshipDef, Relationship and OrgSource
        /// are missing. Names are compared in lowercase because GetTablesNames lowercases them.
        /// That call also opens the connection the CREATE commands then use.
        /// </summary>
        void CreateSysTables(SqlConnection connection)
        {
            List<string> tables = GetTablesNames(connection);
            if (!tables.Contains("UsedIDs".ToLower()))
            {
                string command = @"CREATE TABLE [UsedIDs](
	                                [SourceID] [int] IDENTITY(1,1) NOT NULL,
	                                [Auxiliary] [int] NULL
                                    ) ON [PRIMARY]";
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
            }
            if (!tables.Contains("RemovedIDs".ToLower()))
            {
                string command = @"CREATE TABLE [RemovedIDs](
	                                [SourceID] [int] NULL
                                    ) ON [PRIMARY]";
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
            }

            if (!tables.Contains("RelationshipDef".ToLower()))
            {
                string command = @"CREATE TABLE [RelationshipDef](
	                                [EndTypeID] [varchar](64) NULL,
	                                [IntOID] [int] NULL,
	                                [OriginTypeID] [varchar](64) NULL,
	                                [RelationID] [varchar](64) NULL,
	                                [RelationName] [text] NULL,
	                                [RelationshipType] [int] NULL
                                    ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]";
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
            }

            if (!tables.Contains("Relationship".ToLower()))
            {
                string command = @"CREATE TABLE [Relationship](
	                                [FirstIntID] [int] NOT NULL,
	                                [RelationshipType] [int] NOT NULL,
	                                [SecondIntID] [int] NOT NULL,
                                     CONSTRAINT [name] PRIMARY KEY CLUSTERED 
                                    (
	                                    [FirstIntID] ASC,
	                                    [SecondIntID] ASC,
	                                    [RelationshipType] ASC
                                    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                    ) ON [PRIMARY]";
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
            }

            if (!tables.Contains("OrgSource".ToLower()))
            {
                string command = @"CREATE TABLE [dbo].[orgsource](
	                                [sourceid] [nchar](32) NOT NULL,
	                                [intoid] [int] IDENTITY(1,1) NOT NULL,
	                                [sourcename] [nchar](255) NULL,
	                                [factoryclass] [nchar](32) NULL,
                                 CONSTRAINT [constrorgsource] PRIMARY KEY CLUSTERED 
                                (
	                                [sourceid] ASC
                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                ) ON [PRIMARY]";
                SqlCommand newCommand = connection.CreateCommand();
                newCommand.CommandText = command;
                newCommand.ExecuteNonQuery();
            }

        }

        static private List<ColumnData> RetrieveTableColumns(string tableName, DbConnection connection)
        {
            List<ColumnData> Columns = new List<ColumnData>();
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                DbCommand command = connection.CreateCommand();
                command.CommandText = @"Select IDENT_INCR from (SELECT IDENT_INCR(TABLE_NAME) AS IDENT_INCR 
								FROM INFORMATION_SCHEMA.TABLES 
								WHERE TABLE_NAME=@tableName) IdentityData
                                where IdentityData.IDENT_INCR is not NULL";
                DbParameter tableNameParameter = command.CreateParameter();
                tableNameParameter.ParameterName = "@tableName";
                tableNameParameter.Value = tableName;
                command.Parameters.Add(tableNameParameter);
                int identityIncrement = 0;
                DbDataReader dataReader = command.ExecuteReader();
                // Only the first row is used.
                foreach (DbDataRecord record in dataReader)
                {
                    identityIncrement = (int)Convert.ChangeType(record["IDENT_INCR"], typeof(int));
                    break;
                }
                dataReader.Close();

                command.CommandText = "exec sp_Columns @tableName";
                dataReader = command.ExecuteReader();

                foreach (DbDataRecord record in dataReader)
                {
                    string typeName = (string)record["TYPE_NAME"];
                    bool identityColumn = false;
                    // sp_columns marks identity columns with a suffix; for example, "int identity"
                    // becomes type "int" with the identity flag set.
                    if (typeName.IndexOf("identity") != -1)
                    {
                        identityColumn = true;
                        typeName = typeName.Replace("identity", "").Trim();
                    }
                    ColumnData col;
                    // sp_columns gives nvarchar lengths in bytes, two per character, so a LENGTH
                    // of 100 becomes 50. Every column receives the table-wide identity increment,
                    // whether or not it is the identity column.
                    if (typeName.ToLower() == "nvarchar")
                    {
                        col = new Table.ColumnData(record["COLUMN_NAME"].ToString(),
                            typeName,
                            (int)record["LENGTH"] / 2,
                            (bool)Convert.ChangeType(record["NULLABLE"], typeof(bool)),
                            identityColumn, identityIncrement);
                    }
                    else
                    {
                        col = new Table.ColumnData(record["COLUMN_NAME"].ToString(),
                            typeName,
                            (int)record["LENGTH"],
                            (bool)Convert.ChangeType(record["NULLABLE"], typeof(bool)),
                            identityColumn, identityIncrement);
                    }
                    Columns.Add(col);
                }
                dataReader.Close();
            }
            catch ( Exception e)
            {
                throw new Exception(@"Table with name '" + tableName + "'failed to read its columns", e);
            }
            return Columns;
        }

        /// <summary>
        /// Returns the lowercase names of entries whose TABLE_TYPE is "TABLE", which leaves out
        /// views and system tables. It opens the connection if needed and leaves it open. Any error
        /// is swallowed and the names gathered so far are returned, so a failed listing makes
        /// UpDate treat the table as missing.
        /// </summary>
        static public List<string> GetTablesNames(System.Data.SqlClient.SqlConnection connection)
        {
            List<string> tables = new List<string>();
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                DbCommand command = connection.CreateCommand();
                command.CommandText = "exec sp_tables";
                DbDataReader dataReader = command.ExecuteReader();
                while (dataReader.Read())
                {
                    if ((string)dataReader["TABLE_TYPE"] == "TABLE")
                    {
                        string tableName = dataReader["TABLE_NAME"].ToString();
                        tables.Add(tableName.ToLower());
                    }
                }
                dataReader.Close();
            }
            catch (Exception e)
            {

                
            }
            return tables;
        }

        /// <summary>
        /// Supplies the connection string UpDate reads; it must be set before UpDate is called.
        /// </summary>
        private IConnectionData _ConnectionData;
        public IConnectionData ConnectionData
        {
            set { this._ConnectionData = value; }
            get { return this._ConnectionData; }
        }
    }
}
