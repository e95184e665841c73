namespace Unbroken.ValtaLor.Plugins.Data;
/// <summary>
/// Holds a controller's name, category and associated platforms as strings, with a read-only Id.
/// </summary>
public interface IGameController
{
    string AssociatedPlatforms { get; set; }
    string Category { get; set; }
    string Id { get; }
    string Name { get; set; }
}
