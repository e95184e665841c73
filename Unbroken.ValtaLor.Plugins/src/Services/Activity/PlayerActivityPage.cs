/*
 * Holds one page of a player's activity: a required account ID and a list of games that defaults
 * to empty.
 */
using System;
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Capabilities.Activity;

namespace Unbroken.ValtaLor.Plugins.Services.Activity;

public sealed class PlayerActivityPage
{
    public required string AccountId { get; init; }

    public IReadOnlyList<PlayerActivityGame> Games { get; init; } =
        Array.Empty<PlayerActivityGame>();
}
