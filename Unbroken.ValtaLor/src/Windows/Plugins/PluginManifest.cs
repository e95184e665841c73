namespace Unbroken.ValtaLor.Windows.Plugins
{
    /// <summary>
    /// The manifest.json stored beside an installed plug-in. Schema 1 holds the identity and
    /// version; schema 2 also lists the files the package must contain.
    /// </summary>
    public class PluginManifest
    {
        public Guid PluginId { get; set; }
        public string? Name { get; set; }
        public string? InstalledVersion { get; set; }
        public int? SchemaVersion { get; set; }
        public string? RequiredApplicationVersion { get; set; }
        public List<string>? Files { get; set; }
    }
}
