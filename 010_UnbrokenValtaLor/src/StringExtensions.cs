namespace Unbroken;

/// <summary>
/// String helpers the generated record loaders call.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Turns the five predefined XML entities back into their characters; "&amp;" goes last so
    /// "&amp;lt;" gives "&lt;", not "&lt;" decoded twice.
    /// </summary>
    public static string XmlDecode(this string value)
    {
        return value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
            .Replace("&apos;", "'").Replace("&amp;", "&");
    }
}
