/*
 * Immutable answer to a platform query, with separate supported and recommended flags.
 */
namespace Unbroken.ValtaLor.Plugins;

public class EmulatorSupportResponse
{
    public bool Recommended { get; }

    public bool Supported { get; }

    public EmulatorSupportResponse(bool supported, bool recommended)
    {
        Supported = supported;
        Recommended = recommended;
    }
}
