// Plays the POS host's part: goes once through what the host does with IDGenerator and the CommerceEx plug-in,
// printing what each call returns. Run it against the SQL Server stand-in (README) with a connection string,
// "sqlnet;..." or the OLE DB form, whose Initial Catalog is OrderServer.
using System;
using System.Collections.Generic;
using System.Linq;
using CommerceEx;
using IDGenerator;
using ORDERSERVERLib;
using PRESISTENTCOMLib;

static class Program
{
    static void Main(string[] args)
    {
        // args[0] must hold the connection string; started with no arguments, this line throws
        // IndexOutOfRangeException.
        string connectionString = args[0];
        UniqueIDGenerator generator = new UniqueIDGenerator();
        // The next statement reads ConnectionsPool with Keys.Single(), which throws unless the
        // pool holds exactly one key at that point.
        Console.WriteLine("SetDataBaseConnection: " + generator.SetDataBaseConnection(connectionString));

        // Table takes the SqlClient form of the connection string
        ConnectionData connectionData = new ConnectionData { ConnectionString = UniqueIDGenerator.ConnectionsPool.Keys.Single() };
        // The tables are synced before any INSERT below uses them. For example, "Price float 0"
        // becomes column Price of type float, size 0, not a key.
        Sync(connectionData, "Products", "IntOID int 0", "Name nchar 40", "Price float 0");
        Sync(connectionData, "MaterialOrder", "IntOID int 0", "Invoiced bit 0", "DateIn datetime 0");
        Sync(connectionData, "MaterialOrderItem", "IntOID int 0", "FirstIntID int 0", "SecondIntID int 0", "Amount float 0", "Canceled bit 0", "DataSrteam nvarchar 1000");

        // Each read of NextID is taken separately; pen and ink become the IntOID keys of the two
        // Products rows.
        int pen = generator.NextID, ink = generator.NextID;
        Console.WriteLine("NextID: " + pen + ", " + ink);
        generator.Execute("INSERT INTO Products (IntOID, Name, Price) VALUES (" + pen + ", 'Pen', 1.5)");
        generator.Execute("INSERT INTO Products (IntOID, Name, Price) VALUES (" + ink + ", 'Ink', 4)");
        // IntOID >= pen returns pen's row and any row with a larger key, so ink's row appears only
        // if its ID is higher.
        Print(generator, "SELECT IntOID, Name, Price FROM Products WHERE IntOID >= " + pen, "IntOID", "Name", "Price");
        Console.WriteLine("GetStringColumnLength(Products, Name): " + generator.GetStringColumnLength("Products", "Name"));
        Console.WriteLine("GetUserID(OrderServer): " + generator.GetUserID("OrderServer") + ", GetDataBase(OrderServer): " + generator.GetDataBase("OrderServer"));

        // The ?? prints the word null when the call returns null.
        Console.WriteLine("GetPropertiesSet outside a transaction: " + (generator.GetPropertiesSet(connectionString, "Products", pen) ?? "null"));
        TransactionManager transactionManager = new TransactionManager();
        transactionManager.StartTransaction();
        // enlisted as GetPropertiesSet enlists the set that it creates through COM, which Mono lacks
        ADOPersistPropSetClass set = new ADOPersistPropSetClass();
        set.SetValue("Price", 2.25);
        // This assignment replaces any earlier entry for this connection string. The map runs
        // connection string, then table, then IntOID, then set, and must be in place before
        // Commit.
        TransactionManager.EnlistedObjects[connectionString] = new Dictionary<string, Dictionary<int, IPersistPropSet>>
        {
            { "Products", new Dictionary<int, IPersistPropSet> { { pen, set } } }
        };
        transactionManager.Commit();
        // Reads pen's row back after Commit, so the printed Price shows whether the enlisted value
        // 2.25 reached the table.
        Print(generator, "SELECT IntOID, Price FROM Products WHERE IntOID = " + pen, "IntOID", "Price");

        int order = generator.NextID, item = generator.NextID, other = generator.NextID;
        // The 'yyyymmdd hh:mm:ss.fff' literal is read the same way by SQL Server under any
        // language setting.
        generator.Execute("INSERT INTO MaterialOrder (IntOID, Invoiced, DateIn) VALUES (" + order + ", 0, '20261211 09:30:00.000')");
        // Both rows point at product pen and order order, with amounts 2 and 5. Only item has an
        // in-memory counterpart below.
        generator.Execute("INSERT INTO MaterialOrderItem (IntOID, FirstIntID, SecondIntID, Amount, Canceled) VALUES ("
            + item + ", " + pen + ", " + order + ", 2, 0), (" + other + ", " + pen + ", " + order + ", 5, 0)");
        // Mirrors row item in memory: Price 1.5, Amount 2, product pen.
        MaterialOrderItem orderItem = new MaterialOrderItem { IntOID = item, Price = 1.5, Amount = 2, SaleProduct = new SharePersistObj { IntOID = pen } };
        OrderItemExtension extension = new OrderItemExtension();
        extension.SetOrderItem(orderItem);
        // Shows the DataSrteam column's type after SetOrderItem, which may differ from the
        // nvarchar given at sync.
        Print(generator, "SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'MaterialOrderItem' AND COLUMN_NAME = 'DataSrteam'", "DATA_TYPE");
        // Sets discount slots 0, 1 and 2 to 10, 5 and 20, which the next lines read back.
        extension.SetDiscountPerc(0, 10);
        extension.SetDiscountPerc(1, 5);
        extension.SetDiscountPerc(2, 20);
        extension.DiscAmount = 0.25;
        Console.WriteLine("GetDiscountPerc(0, 1, 2): " + extension.GetDiscountPerc(0) + ", " + extension.GetDiscountPerc(1) + ", " + extension.GetDiscountPerc(2)
            + "; DiscAmount: " + extension.DiscAmount + "; DscountPoso: " + orderItem.DscountPoso + "; DataSrteam: " + orderItem.DataSrteam);
        // SaleProduct carries only IntOID = pen, the product of both MaterialOrderItem rows.
        Console.WriteLine("GetPendingOrdersAmount: " + extension.GetPendingOrdersAmount(orderItem.SaleProduct));
    }

    // the host's schema sync of one table; a column is "name type size", and IntOID is the primary key
    static void Sync(IConnectionData connectionData, string tableName, params string[] columns)
    {
        Table table = new Table { TableName = tableName, ConnectionData = connectionData };
        foreach (string[] column in columns.Select(column => column.Split(' ')))
        {
            // Each spec needs three space-separated parts with a numeric size, or the indexing or
            // int.Parse throws.
            table.AddColumn(column[0], column[1], int.Parse(column[2]), column[0] == "IntOID");
        }
        // For "Products" this passes "Products", "Products", "ProductsFactory".
        table.UpDate(tableName, tableName, tableName + "Factory");
        Console.WriteLine("Table.UpDate: " + tableName);
    }

    static void Print(IUniqueIDGenerator generator, string sql, params string[] fields)
    {
        // Values are looked up by column name, so each field must appear in the SELECT list.
        IRecordset rows = generator.ExecuteReader(sql);
        while (rows.MoveNext())
        {
            Console.WriteLine("ExecuteReader: " + string.Join(", ", fields.Select(field => field + " = " + rows.GetValue(field))));
        }
        // Close runs only after the loop ends; an exception inside it leaves the recordset open.
        rows.Close();
    }
}
