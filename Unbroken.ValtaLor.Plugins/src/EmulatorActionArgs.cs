/*
 * Marked obsolete. Carries an action identifier plus an optional platform and game, which both
 * default to null. The constructor checks none of the three values for null.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

[Obsolete("This generic emulator action contract is no longer consumed. Import actions use IEmulatorImportActionCapability.")]
public class EmulatorActionArgs
{
    public string Identifier { get; }

    public string Platform { get; }

    public IGame Game { get; }

    public EmulatorActionArgs(string identifier, string platform = null, IGame game = null)
    {
        Identifier = identifier;
        Platform = platform;
        Game = game;
    }
}
