using System.Data.SqlClient;
using IDGenerator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class IDGeneratorTests
{
    [Fact]
    public void ConnectTakesSqlnetAndOleDbFormsOnly()
    {
        UniqueIDGenerator generator = new UniqueIDGenerator();
        Assert.True(generator.SetDataBaseConnection("sqlnet;Data Source=host1;Initial Catalog=Stock;User ID=u;Password=p"));
        Assert.True(generator.SetDataBaseConnection("Provider=SQLOLEDB.1;Persist Security Info=False;User ID=sa;Initial Catalog=Ledger;Data Source=host2;"));
        SqlConnection connection = UniqueIDGenerator.ConnectionsPool["Data Source=host2;Initial Catalog=Ledger;Persist Security Info=True;User ID=sa;Password=<sa-password>;"];
        Assert.Equal("Ledger", connection.Database);
        Assert.False(generator.SetDataBaseConnection("Server=host3;Database=Other"));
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
        Assert.Equal("<sa-password>", generator.GetDataBase("Nowhere"));
    }
}
