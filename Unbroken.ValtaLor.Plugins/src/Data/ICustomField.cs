/*
 * Ties one Name and Value string pair to a game through GameId.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface ICustomField
{
    string GameId { get; set; }
    string Name { get; set; }
    string Value { get; set; }
}
