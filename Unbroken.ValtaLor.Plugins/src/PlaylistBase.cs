/*
 * Shared, fully settable playlist fields. MinimumItems and MaximumItems are nullable and stay null
 * when not assigned.
 */
namespace Unbroken.ValtaLor.Plugins;

public abstract class PlaylistBase
{
    public string Id { get; set; }

    public string ListType { get; set; }

    public string Subtitle { get; set; }

    public string Title { get; set; }

    public string ArrangeBy { get; set; }

    public bool ArrangeByDesc { get; set; }

    public int? MinimumItems { get; set; }

    public int? MaximumItems { get; set; }
}
