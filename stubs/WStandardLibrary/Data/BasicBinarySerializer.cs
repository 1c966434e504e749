// Replaces the maker's WStandardLibrary, which is not available: CableManager creates one and
// calls nothing on it, so it holds nothing.
namespace WStandardLibrary.Data.Serialization
{
    public class BasicBinarySerializer
    {
    }
}
