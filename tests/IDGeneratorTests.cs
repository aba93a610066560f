using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using IDGenerator;
using Microsoft.Win32;
using PRESISTENTCOMLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class IDGeneratorTests
{
    [Fact]
    public void ConnectTakesSqlnetAndOleDbFormsOnly()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        // The sqlnet form is accepted even with a host that is never reached here, so this call
        // alone does not show that a connection was opened.
        Assert.True(generator.SetDataBaseConnection("sqlnet;Data Source=host1;Initial Catalog=Stock;User ID=u;Password=p"));
        Assert.True(generator.SetDataBaseConnection("Provider=SQLOLEDB.1;Persist Security Info=False;User ID=sa;Initial Catalog=Ledger;Data Source=127.0.0.1," + StandIn.Port + ";"));
        // The OLE DB form is pooled under a rebuilt key. The provider is dropped, the fields are
        // in a fixed order, Persist Security Info becomes True, and a password that the input
        // lacks is added.
        SqlConnection connection = UniqueIDGenerator.ConnectionsPool["Data Source=127.0.0.1," + StandIn.Port + ";Initial Catalog=Ledger;Persist Security Info=True;User ID=sa;Password=<sa-password>;"];
        generator.Execute("CREATE TABLE Entries (IntOID int)");
        Assert.Equal("Ledger", connection.Database);
        Assert.True(File.Exists(Path.Combine(StandIn.Folder, "Ledger.db")));
        Assert.True(generator.SetDataBaseConnection("Provider=SQLOLEDB.1;Data Source=127.0.0.1," + StandIn.Port + ";Initial Catalog=Ledger"));
        Assert.True(generator.SetDataBaseConnection("Provider=SQLOLEDB.1;Initial Catalog=Ledger;Data Source=127.0.0.1," + StandIn.Port));
        // Field order and the missing Persist Security Info do not matter: the three OLE DB
        // strings for the same server and catalog share one pooled connection.
        Assert.Single(UniqueIDGenerator.ConnectionsPool.Values, pooled => pooled == connection);
        // A string with neither the sqlnet prefix nor a Provider field is refused.
        Assert.False(generator.SetDataBaseConnection("Server=host3;Database=Other"));
    }

    [Fact]
    public void NextIDCreatesUsedIDsAndRisesByOne()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(StandIn.ConnectionString("Ids"));
        // On a fresh database the numbering starts at 1 and rises by one per read of NextID.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { generator.NextID, generator.NextID, generator.NextID });
    }

    [Fact]
    public void ExecuteRunsStatementsAndLogsWhatFails()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(StandIn.ConnectionString("Execute"));
        generator.Execute("CREATE TABLE Notes (IntOID int, Text nvarchar(50))");
        generator.Execute("INSERT INTO Notes (IntOID, Text) VALUES (1, 'a')");
        generator.Execute("INSERT INTO Notes (IntOID, Text) VALUES (2, 'b')");
        IRecordset rows = generator.ExecuteReader("SELECT count(*) AS n FROM Notes");
        rows.MoveNext();
        Assert.Equal(2, rows.GetValue("n"));

        string typeLib = "TypeLib\\{36EB57D7-C994-11D3-97D9-0000E847A92C}";
        // The registered path of the host's type library sets the folder where failed statements
        // are logged, and the key is deleted in the finally block so later tests log nothing.
        Registry.ClassesRoot.CreateSubKey(typeLib + "\\1.0\\0\\win32").SetValue(null, Path.Combine(StandIn.Folder, "presistentcom.dll"));
        try
        {
            Assert.Throws<SqlException>(() => generator.Execute("INSERT INTO Missing VALUES (1)"));
        }
        finally
        {
            Registry.ClassesRoot.DeleteSubKeyTree(typeLib);
        }
        // The log line starts with the failing statement followed by spaces.
        Assert.StartsWith("INSERT INTO Missing VALUES (1)   ", File.ReadAllText(Path.Combine(StandIn.Folder, "SQLCommands.txt")));
    }

    [Fact]
    public void ExecuteReaderGivesRowsWithNameTrimmed()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(StandIn.ConnectionString("Reader"));
        generator.Execute("CREATE TABLE Products (IntOID int, name nvarchar(20), Code nvarchar(20))");
        generator.Execute("INSERT INTO Products VALUES (1, 'Pen   ', 'A1  ')");
        generator.Execute("INSERT INTO Products VALUES (2, 'Ink', 'B2')");
        IRecordset rows = generator.ExecuteReader("SELECT * FROM Products ORDER BY IntOID");
        List<string> read = new List<string>();
        while (rows.MoveNext())
        {
            read.Add(rows.GetValue("IntOID") + ":" + rows.GetValue("name") + ":" + rows.GetValue("Code"));
        }
        rows.Close();
        // Only the column named name is trimmed: "Pen   " comes back as "Pen", while Code keeps
        // "A1  ".
        Assert.Equal(new[] { "1:Pen:A1  ", "2:Ink:B2" }, read);
    }

    [Fact]
    public void StringColumnLengthComesFromTheSchema()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(StandIn.ConnectionString("Lengths"));
        generator.Execute("CREATE TABLE [dbo].[Customers] ([IntOID] [int] NULL, [Name] [nchar](40) NULL)");
        // Table and column are matched case-insensitively; a non-string column and a missing
        // column both give 0.
        Assert.Equal(40, generator.GetStringColumnLength("CUSTOMERS", "name"));
        Assert.Equal(0, generator.GetStringColumnLength("Customers", "IntOID"));
        Assert.Equal(0, generator.GetStringColumnLength("Customers", "Missing"));
    }

    [Fact]
    public void CredentialsComeFromThePooledConnection()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection("sqlnet;Data Source=h;Initial Catalog=Shop;User ID=clerk;Password=pw1");
        generator.SetDataBaseConnection("sqlnet;Data Source=h;Initial Catalog=Office;User ID=boss;Password=pw2");
        Assert.Equal("clerk", generator.GetUserID("SHOP"));
        Assert.Equal("pw2", generator.GetDataBase("office"));
        Assert.Equal("sa", generator.GetUserID("Nowhere"));
        // Credentials are looked up by catalog, case-insensitively, among pooled connections; an
        // unknown catalog gives sa and a fixed password.
        Assert.Equal("<sa-password>", generator.GetDataBase("Nowhere"));
    }

    [Fact]
    public void UpDateCreatesTheTableWithSystemTablesThenAddsMissingColumns()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(StandIn.ConnectionString("Schema"));
        Table table = new Table { TableName = "Goods", ConnectionData = new ConnectionData { ConnectionString = StandIn.ConnectionString("Schema") } };
        table.AddColumn("IntOID", "int", 0, true);
        table.AddColumn("Name", "nchar", 30, false);
        table.UpDate("GoodsSource", "Goods", "GoodsFactory");

        IRecordset tables = generator.ExecuteReader("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME");
        List<object> names = new List<object>();
        while (tables.MoveNext())
        {
            names.Add(tables.GetValue("TABLE_NAME"));
        }
        // Besides the table itself, UpDate creates five system tables; orgsource is expected in
        // lower case, as it was created.
        Assert.Equal(new object[] { "Goods", "orgsource", "Relationship", "RelationshipDef", "RemovedIDs", "UsedIDs" }, names);
        Assert.Equal(30, generator.GetStringColumnLength("Goods", "Name"));

        table.AddColumn("Price", "float", 0, false);
        table.AddColumn("Note", "text", 0, false);
        table.AddColumn("Origin", "nvarchar", 20, false);
        table.UpDate("GoodsSource", "Goods", "GoodsFactory");
        // The second UpDate adds only the three missing columns, and Origin gets its declared
        // length.
        Assert.Equal(20, generator.GetStringColumnLength("Goods", "Origin"));
        // nothing missing: each call gives its connection back (a pool of one would time out otherwise)
        table.ConnectionData = new ConnectionData { ConnectionString = StandIn.ConnectionString("Schema") + ";Max Pool Size=1;Connect Timeout=2" };
        table.UpDate("GoodsSource", "Goods", "GoodsFactory");
        table.UpDate("GoodsSource", "Goods", "GoodsFactory");
        generator.Execute("INSERT INTO Goods (IntOID, Name, Price, Note) VALUES (1, 'Tea', 2.5, 'x')");
        IRecordset sources = generator.ExecuteReader("SELECT sourceid, sourcename, factoryclass FROM OrgSource");
        Assert.True(sources.MoveNext());
        Assert.Equal("GoodsSource|Goods|GoodsFactory", sources.GetValue("sourceid") + "|" + sources.GetValue("sourcename") + "|" + sources.GetValue("factoryclass"));
        // After four UpDate calls OrgSource still holds exactly one row for the source.
        Assert.False(sources.MoveNext());
    }

    [Fact]
    public void CommitSavesTheEnlistedPropertySets()
    {
        string connectionString = StandIn.ConnectionString("Deferred");
        UniqueIDGenerator generator = new UniqueIDGenerator();
        generator.SetDataBaseConnection(connectionString);
        generator.Execute("CREATE TABLE Stock (IntOID int, Name nvarchar(20), Amount float)");
        generator.Execute("INSERT INTO Stock VALUES (1, 'a', 1), (2, 'b', 1), (3, 'c', 1)");
        // No property set can be had here, which is why the sets below are enlisted by hand.
        Assert.Null(generator.GetPropertiesSet(connectionString, "Stock", 1));

        TransactionManager manager = new TransactionManager();
        manager.StartTransaction();
        // enlisted as GetPropertiesSet enlists them: it creates the host's set through COM, which Mono lacks
        ADOPersistPropSetClass first = new ADOPersistPropSetClass();
        first.SetValue("Name", "it's");
        first.SetValue("Amount", 2.5);
        ADOPersistPropSetClass third = new ADOPersistPropSetClass();
        third.SetValue("Amount", 7);
        TransactionManager.EnlistedObjects[connectionString] = new Dictionary<string, Dictionary<int, IPersistPropSet>>
        {
            { "Stock", new Dictionary<int, IPersistPropSet> { { 1, first }, { 3, third } } }
        };
        manager.Commit();

        // Commit empties the enlisted objects once the sets are saved.
        Assert.Empty(TransactionManager.EnlistedObjects);
        IRecordset rows = generator.ExecuteReader("SELECT * FROM Stock ORDER BY IntOID");
        List<string> read = new List<string>();
        while (rows.MoveNext())
        {
            read.Add(rows.GetValue("Name") + ":" + rows.GetValue("Amount"));
        }
        // Rows 1 and 3 get their set values, and the quote in it's survives because the stub
        // doubles it, while row 2, which has no set, keeps its values.
        Assert.Equal(new[] { "it's:2.5", "b:1", "c:7" }, read);

        manager.StartTransaction();
        ADOPersistPropSetClass failing = new ADOPersistPropSetClass();
        failing.SetValue("Missing", 1);
        TransactionManager.EnlistedObjects[connectionString] = new Dictionary<string, Dictionary<int, IPersistPropSet>>
        {
            { "Stock", new Dictionary<int, IPersistPropSet> { { 2, failing } } }
        };
        // A set naming a column that Stock lacks makes Commit throw the server's error.
        Assert.Throws<SqlException>(() => manager.Commit());
    }
}
