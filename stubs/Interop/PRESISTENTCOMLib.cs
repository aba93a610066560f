// Stand-in for the POS host's PRESISTENTCOMLib type library (its persistence server presistentcom.dll):
// only the members that IDGenerator and CommerceEx call, and a plain property set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PRESISTENTCOMLib
{
    public interface IPersistPropSet
    {
        string GetSqlCommand(int commandType, string dialect);
    }

    // the coclass type that UniqueIDGenerator.GetPropertiesSet casts the COM object to
    public interface ADOPersistPropSet : IPersistPropSet
    {
    }

    // a plain property set: values are set on it by name, and GetSqlCommand(2, ...) gives the UPDATE that saves them
    public class ADOPersistPropSetClass : ADOPersistPropSet
    {
        readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void SetValue(string name, object value)
        {
            Values[name] = value;
        }

        public string GetSqlCommand(int commandType, string dialect)
        {
            if (commandType != 2)
            {
                throw new NotSupportedException("Only the UPDATE command (2) is made here");
            }
            return "UPDATE [TABLENAME] SET " + string.Join(", ", Values.Select(pair => pair.Key + " = " + (pair.Value == null ? "NULL"
                : pair.Value is string ? "'" + ((string)pair.Value).Replace("'", "''") + "'" : Convert.ToString(pair.Value, CultureInfo.InvariantCulture))));
        }
    }

    public interface ISharePersistObj
    {
        int IntOID { get; }
    }

    // a plain persistent object of the host, such as a sale product
    public class SharePersistObj : ISharePersistObj
    {
        public int IntOID { get; set; }
    }
}
