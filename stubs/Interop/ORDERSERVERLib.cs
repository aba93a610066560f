// Stand-in for the POS host's ORDERSERVERLib type library (its order server): the interfaces that CommerceEx
// calls, and a plain material order item that holds its values so that the plug-in runs as the POS runs it.
namespace ORDERSERVERLib
{
    public interface IOrderItem
    {
        double DscountPoso { get; set; }
        double DiscountPerc { get; set; }
        double DiscPercXtra { get; set; }
        double CalcTotal(int flags);
        double CalcDisc(int flags);
        object GetSaleProduct();
        int IntOID { get; }
    }

    public interface IMaterialOrderItem
    {
        string DataSrteam { get; set; }
    }

    public class MaterialOrderItem : IOrderItem, IMaterialOrderItem
    {
        public double Price { get; set; }
        public double Amount { get; set; }
        public double DscountPoso { get; set; }
        public double DiscountPerc { get; set; }
        public double DiscPercXtra { get; set; }
        public string DataSrteam { get; set; }
        public int IntOID { get; set; }
        public PRESISTENTCOMLib.ISharePersistObj SaleProduct { get; set; }

        public double CalcTotal(int flags)
        {
            return Price * Amount;
        }

        public double CalcDisc(int flags)
        {
            return CalcTotal(flags) * (DiscountPerc + DiscPercXtra) / 100 + DscountPoso;
        }

        public object GetSaleProduct()
        {
            return SaleProduct;
        }
    }
}
