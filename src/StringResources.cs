// Stand-in for the library's hidden string table, which is not part of this source. It does not
// decode anything: each lookup returns the id itself as text.
namespace Oblerio.Net
{
    internal static class StringResources
    {
        internal static string LookupString(int id)
        {
            return id.ToString();
        }
    }
}
