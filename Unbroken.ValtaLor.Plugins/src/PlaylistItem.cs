/*
 * Identifies a playlist game by optional database id, platform and title, with a separate class
 * for one criterion as a field, comparison and value.
 */
namespace Unbroken.ValtaLor.Plugins;

public class PlaylistItem
{
    public int? ValtaLorGamesDatabaseId { get; set; }

    public string Platform { get; set; }

    public string GameTitle { get; set; }
}

public class PlaylistCriteria
{
    public string Field { get; set; }

    public string Comparison { get; set; }

    public string Value { get; set; }
}
