using System.ComponentModel;
using System.Net.Http;

namespace Unbroken.ValtaLor.Plugins.Services.Networking;

/// <summary>
/// Creates reusable HttpClient instances for trusted first-party plugins.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IFirstPartyHttpClientFactory
{
    /// <summary>
    /// Creates a new HttpClient using first-party transport defaults.
    /// </summary>
    HttpClient CreateClient();
}
