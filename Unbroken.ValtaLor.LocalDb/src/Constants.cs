namespace Unbroken.ValtaLor.LocalDb;

internal static class Constants
{
    /// <summary>
    /// Separates the values of a multi-value column such as Genres, Developer or Publisher.
    /// </summary>
    public const char MultiValueDelimiter = ';';
}
