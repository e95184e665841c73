/*
 * Settable playlist result holding an enumerator, which the consumer walks once.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins;

public class ProvideResponse
{
    public IEnumerator<PlaylistBase> Enumerator { get; set; }

    public string Message { get; set; }

    public bool Success { get; set; }
}
