using CommerceEx;
using ORDERSERVERLib;
using Xunit;

public class CommerceExTests
{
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
        Assert.Equal(17, item.DscountPoso, 6);
        Assert.Equal("<Main DiscPoso=\"0\" DiscPerc2=\"10\" />", item.DataSrteam);

        extension.DiscAmount = 3;
        Assert.Equal(3, extension.DiscAmount);
        Assert.Equal(20, item.DscountPoso, 6);

        extension.SetDiscountPerc(0, 25);
        Assert.Equal(3 + 14, item.DscountPoso, 6);
        Assert.Equal("<Main DiscPoso=\"3\" DiscPerc2=\"10\" />", item.DataSrteam);
    }
}
