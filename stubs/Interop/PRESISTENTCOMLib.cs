// Stand-in for the POS host's PRESISTENTCOMLib type library (its persistence server presistentcom.dll):
// only the members that IDGenerator and CommerceEx call.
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
