/*
 * COM-visible forward-only row cursor: call MoveNext until it returns false, and read fields of
 * the current row by name in between.
 */
using System.Runtime.InteropServices;
using System;
namespace IDGenerator
{
    [Guid("45F90240-9748-4CDC-BF0F-A1E21FD86CEB")]
    [ComVisible(true)]
    public interface IRecordset
    {
        bool MoveNext();
        object GetValue(string fieldName);
        void Close();
    }
}
