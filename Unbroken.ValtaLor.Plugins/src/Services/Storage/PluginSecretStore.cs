/*
 * Request objects for getting, setting and removing plugin secrets by key. Each one rejects a
 * null, empty or whitespace key at construction.
 */
namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public class PluginSecretStoreGetRequest
{
    public string Key
    {
        get;
    }
    public PluginSecretStoreGetRequest(string key)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
    }
}

public class PluginSecretStoreSetRequest
{
    public string Key
    {
        get;
    }
    public byte[] Value
    {
        get;
    }
    /// <summary>
    /// The array is stored by reference rather than copied, so a caller that clears or reuses the
    /// buffer changes this request's Value.
    /// </summary>
    public PluginSecretStoreSetRequest(string key, byte[] value)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        System.ArgumentNullException.ThrowIfNull(value);
        Key = key;
        Value = value;
    }
}

public class PluginSecretStoreRemoveRequest
{
    public string Key
    {
        get;
    }
    public PluginSecretStoreRemoveRequest(string key)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
    }
}
