// Replaces the maker's WStandardLibrary, which is not available.
namespace WStandardLibrary.Network.Socket
{
    public enum IPTypes
    {
        IPv4v6
    }
}
