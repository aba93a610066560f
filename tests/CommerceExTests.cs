using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using CommerceEx;
using IDGenerator;
using ORDERSERVERLib;
using PRESISTENTCOMLib;
using Xunit;

// the OrderServer database, pooled and open, with its tables made before any order item is attached
public class OrderServer
{
    public readonly UniqueIDGenerator Generator = new UniqueIDGenerator();

    public OrderServer()
    {
        Generator.SetDataBaseConnection(StandIn.ConnectionString("OrderServer"));
        Generator.Execute("CREATE TABLE MaterialOrder (IntOID int, Invoiced bit, DateIn datetime)");
        Generator.Execute("CREATE TABLE MaterialOrderItem (IntOID int, FirstIntID int, SecondIntID int, Amount float, Canceled bit, DataSrteam nvarchar(1000))");
        Generator.Execute("INSERT INTO MaterialOrder VALUES (1, 0, '20261201 10:00:00.000'), (2, 1, '20261202 10:00:00.000'), (3, 0, '19001230 00:00:00.000')");
        Generator.Execute("INSERT INTO MaterialOrderItem (IntOID, FirstIntID, SecondIntID, Amount, Canceled) VALUES "
            + "(10, 7, 1, 2, 0), (11, 7, 1, 3, 0), (12, 7, 1, 0.5, 0), (13, 7, 2, 5, 0), (14, 7, 3, 7, 0), (15, 7, 1, 11, 1), (16, 8, 1, 13, 0)");
        Generator.Execute("UPDATE MaterialOrderItem SET DataSrteam = '<Main DiscPerc2=\"5\" />' WHERE IntOID = 16");
    }

    public object DataSrteamType()
    {
        IRecordset type = Generator.ExecuteReader("SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'MaterialOrderItem' AND COLUMN_NAME = 'DataSrteam'");
        type.MoveNext();
        return type.GetValue("DATA_TYPE");
    }
}

public class CommerceExTests : IClassFixture<OrderServer>
{
    readonly OrderServer Database;

    public CommerceExTests(OrderServer database)
    {
        Database = database;
    }

    [Fact]
    public void AttachTurnsDataSrteamIntoTextOncePerProcess()
    {
        new OrderItemExtension().SetOrderItem(new MaterialOrderItem());
        Assert.Equal("text", Database.DataSrteamType());
        IRecordset kept = Database.Generator.ExecuteReader("SELECT DataSrteam FROM MaterialOrderItem WHERE IntOID = 16");
        kept.MoveNext();
        Assert.Equal("<Main DiscPerc2=\"5\" />", kept.GetValue("DataSrteam"));

        Database.Generator.Execute("ALTER TABLE MaterialOrderItem DROP COLUMN DataSrteam");
        Database.Generator.Execute("ALTER TABLE MaterialOrderItem ADD DataSrteam nvarchar(1000)");
        new OrderItemExtension().SetOrderItem(new MaterialOrderItem());
        // After the column is made nvarchar again, a second attach in the same process is expected
        // to leave it as it is, so the conversion to text happens once per process.
        Assert.Equal("nvarchar", Database.DataSrteamType());
    }

    [Fact]
    public void DiscountsAndDiscAmountKeepTheThirdPercentageInDataSrteam()
    {
        MaterialOrderItem item = new MaterialOrderItem { Price = 100, Amount = 2 };
        OrderItemExtension extension = new OrderItemExtension();
        extension.SetOrderItem(item);

        extension.SetDiscountPerc(0, 10);
        extension.SetDiscountPerc(1, -5);
        Assert.Equal(10, extension.GetDiscountPerc(0));
        Assert.Equal(5, extension.GetDiscountPerc(1));

        extension.SetDiscountPerc(2, 10);
        Assert.Equal(10, extension.GetDiscountPerc(2));
        // 17 is 10% of what the first two percentages leave: the stub's CalcDisc gives 200 × (10 +
        // 5) / 100 = 30, and (200 − 30) × 10 / 100 = 17.
        Assert.Equal(17, item.DscountPoso, 6);
        Assert.Equal("<Main DiscPoso=\"0\" DiscPerc2=\"10\" />", item.DataSrteam);

        extension.DiscAmount = 3;
        Assert.Equal(3, extension.DiscAmount);
        // The set amount is added to the third percentage's share, 17 + 3 = 20, and DataSrteam
        // keeps it as DiscPoso.
        Assert.Equal(20, item.DscountPoso, 6);

        extension.SetDiscountPerc(0, 25);
        // With 25% the first two percentages take 200 × (25 + 5) / 100 = 60, and the third takes
        // (200 − 60) × 10 / 100 = 14, to which the kept 3 is added.
        Assert.Equal(3 + 14, item.DscountPoso, 6);
        Assert.Equal("<Main DiscPoso=\"3\" DiscPerc2=\"10\" />", item.DataSrteam);
    }

    [Fact]
    public void PendingOrdersSumTheProductsOtherItemsOnOpenDatedOrders()
    {
        MaterialOrderItem item = new MaterialOrderItem { IntOID = 10, SaleProduct = new SharePersistObj { IntOID = 7 } };
        OrderItemExtension extension = new OrderItemExtension();
        extension.SetOrderItem(item);
        // Of product 7's rows, only items 11 and 12 count, 3 + 0.5 = 3.5. Item 10 is the attached
        // item itself, 13 is on invoiced order 2, 14 is on order 3 dated 1900-12-30, 15 is
        // canceled, and 16 belongs to product 8.
        Assert.Equal(3.5, extension.GetPendingOrdersAmount(item.SaleProduct));

        item.SaleProduct = new SharePersistObj { IntOID = 9 };
        Assert.Equal(0, extension.GetPendingOrdersAmount(item.SaleProduct));

        List<KeyValuePair<string, SqlConnection>> orderServer = UniqueIDGenerator.ConnectionsPool.Where(pair => pair.Value.Database == "OrderServer").ToList();
        orderServer.ForEach(pair => UniqueIDGenerator.ConnectionsPool.Remove(pair.Key));
        try
        {
            // With no pooled OrderServer connection the amount is expected as -1. The finally
            // block puts the connections back for the fixture's other tests.
            Assert.Equal(-1, extension.GetPendingOrdersAmount(item.SaleProduct));
        }
        finally
        {
            orderServer.ForEach(pair => UniqueIDGenerator.ConnectionsPool[pair.Key] = pair.Value);
        }
    }
}
