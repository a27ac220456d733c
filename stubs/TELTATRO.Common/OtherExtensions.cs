// Stands in for the maker's common library: the string extension this library calls.
namespace TELTATRO.Common.OtherExtensions;

public static class StringExtensions
{
    public static string EnsureLastSlash(this string value)
    {
        return value.EndsWith('/') ? value : value + "/";
    }
}
