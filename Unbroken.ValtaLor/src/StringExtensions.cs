namespace Unbroken;

/// <summary>
/// String helpers the generated record loaders call.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Turns the five predefined XML entities back into their characters. "&amp;amp;" goes last,
    /// so "&amp;amp;lt;" gives "&amp;lt;" rather than "&lt;".
    /// </summary>
    public static string XmlDecode(this string value)
    {
        return value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
            .Replace("&apos;", "'").Replace("&amp;", "&");
    }
}
