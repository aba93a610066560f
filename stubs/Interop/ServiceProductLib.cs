// Stand-in for the POS host's ServiceProductLib type library: only the member that CommerceEx calls.
namespace ServiceProductLib
{
    public interface IServiceOrderItem
    {
        string DataSrteam { get; set; }
    }
}
