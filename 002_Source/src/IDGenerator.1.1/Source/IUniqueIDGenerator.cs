/*
 * COM-visible contract implemented by UniqueIDGenerator: binding to a database, drawing new
 * integer IDs, running SQL, reading column lengths and connection credentials, and handing out
 * per-object property sets while a transaction is active.
 */
using System;
using System.Runtime.InteropServices;
namespace IDGenerator
{
    [ComVisible(true)]
    [Guid("DD64AB5C-5704-4FD4-9DF1-830B4828D39E")]
    public interface IUniqueIDGenerator
    {
        bool SetDataBaseConnection(string ConnectionString);
        int NextID
        {
            get;
            set;
        }
        void Execute(string SQLScript);
        IRecordset ExecuteReader(string SQLScript);
        int GetStringColumnLength(string tableName, string columnName);
        string GetDataBase(string dataBaseName);
        string GetUserID(string dataBaseName);
        object GetPropertiesSet(string connectionString, string tableName, int oid);
      }
}
