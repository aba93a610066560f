/*
 * Buffers the whole result of a data reader in a DataTable and walks its rows with an enumerator,
 * giving COM callers a simple cursor over data that is already loaded.
 */
using System.Collections;
using System.Data;
using System;
namespace IDGenerator
{
    public class Recordset:IRecordset
    {
        IEnumerator RowsEnum;
        DataTable DataTable = new DataTable();
        /// <summary>
        /// Loads every row before returning and closes the reader, so the connection is free for
        /// other commands while this recordset is still being read.
        /// </summary>
        public Recordset(IDataReader dataReader)
        {
            DataTable.Load(dataReader);  
            RowsEnum = DataTable.Rows.GetEnumerator();
            dataReader.Close();            
        }
        /// <summary>
        /// Nothing to release here: the reader was closed in the constructor and the rows live in
        /// memory.
        /// </summary>
        public void Close()
        {
        }
        public bool MoveNext()
        {
            try
            {
                return RowsEnum.MoveNext();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// MoveNext must have returned true first. The field lookup sits outside the try, so an
        /// unknown field name still throws. Only a string field named "name", in any case, has
        /// trailing whitespace removed; for example, "Bob   " becomes "Bob".
        /// </summary>
        public object GetValue(string fieldName)
        {
            object val = (RowsEnum.Current as DataRow)[fieldName];
            try
            {
                if (val is string && (fieldName.ToLower() == "name"))
                {
                    val = (val as string).TrimEnd(null);
                }

            }
            catch (Exception)
            {


            }
            return val;
        }


    }
}
