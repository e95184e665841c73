/*
 * Settable inputs for a save lookup: the emulator, plus the games and additional applications to
 * search.
 */
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class GetSavesArgs
{
    public IEmulator Emulator { get; set; }

    public IReadOnlyCollection<IGame> Games { get; set; }

    public IReadOnlyCollection<IAdditionalApplication> AdditionalApplications { get; set; }
}
