/*
 * COM-visible contract for describing a table's columns in memory and then applying them to a
 * database: set TableName and ConnectionData, add or remove columns, then call UpDate to create
 * the table or add the columns it lacks.
 */
using System;
using System.Runtime.InteropServices;
namespace IDGenerator
{
    [ComVisible(true)]
    [Guid("2F0CC4A7-BCF4-4FC0-A028-082B5788DA15")]
    public interface ITable
    {
        string TableName
        {
            set;
            get;
        }
        void AddColumn(string columnName, string columnType, int size, bool isPrimaryKey);
        void RemoveColumn(string columnName);
        void UpDate(string sourceid,string sourcename,string factoryclass);
        IConnectionData ConnectionData
        {
            set;
            get;
        }
    }
}
