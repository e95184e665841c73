/*
 * Request objects for getting, setting and removing plugin data by key. Each one rejects a null,
 * empty or whitespace key at construction.
 */
namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public class PluginDataStoreGetRequest
{
    public string Key
    {
        get;
    }
    public PluginDataStoreGetRequest(string key)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
    }
}

public class PluginDataStoreSetRequest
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
    /// The value must be non-null but may be empty. The array reference is stored directly, so
    /// changing the array afterwards changes what this request holds.
    /// </summary>
    public PluginDataStoreSetRequest(string key, byte[] value)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        System.ArgumentNullException.ThrowIfNull(value);
        Key = key;
        Value = value;
    }
}

public class PluginDataStoreRemoveRequest
{
    public string Key
    {
        get;
    }
    public PluginDataStoreRemoveRequest(string key)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
    }
}
