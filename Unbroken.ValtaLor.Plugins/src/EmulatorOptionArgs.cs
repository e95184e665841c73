/*
 * Marked obsolete. Holds an option identifier with an optional platform and game, which both
 * default to null and are never null-checked.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

[Obsolete("This emulator option contract is no longer consumed and has no direct replacement.")]
public class EmulatorOptionArgs
{
    public IGame Game { get; }

    public string Identifier { get; }

    public string Platform { get; }

    public EmulatorOptionArgs(string identifier, string platform = null, IGame game = null)
    {
        Identifier = identifier;
        Platform = platform;
        Game = game;
    }
}
