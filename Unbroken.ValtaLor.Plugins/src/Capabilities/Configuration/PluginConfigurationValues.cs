/*
 * Stores configuration strings in named scopes, each a case-insensitive key/value dictionary, with
 * the empty-string scope acting as the global fallback. GetValue reads the requested scope and,
 * when inheriting, falls back to the global scope, while SetValue stores a value or, for null or
 * empty input, removes the key and prunes scopes left empty. Resolve wraps the store in a scope
 * view that adds form-field defaults: reads try the stored value, then the form default, then the
 * caller's default. Writes made through that view go back into the same shared store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unbroken.ValtaLor.Plugins.Models.Forms;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Configuration;

/// <summary>
/// Scoped values for plugin configuration forms.
/// </summary>
public sealed class PluginConfigurationValues
{
    /// <summary>
    /// Scope names and keys compare ordinal ignore-case, so "Main" and "main" are one scope.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> scopes = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Scopes => scopes.Keys;

    public string GetValue(string key, string? scopeName = null, bool inherit = true)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var scope = scopeName ?? string.Empty;
        if (scopes.TryGetValue(scope, out var values) && values.TryGetValue(key, out var value))
        {
            return value;
        }

        // Only a named scope falls back, and only to the global scope, so the recursion stops
        // after one call; e.g. "Path" missing in scope "A" but set globally to "C:\x" returns
        // "C:\x".
        return inherit && scope.Length > 0 ? GetValue(key, null, inherit: true) : string.Empty;
    }

    /// <summary>
    /// Inherited global values are ignored here; a zero length means absent, because SetValue never
    /// stores an empty string.
    /// </summary>
    public bool HasValue(string key, string? scopeName = null) => GetValue(key, scopeName, inherit: false).Length > 0;

    public void SetValue(string key, string? value, string? scopeName = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        var scope = scopeName ?? string.Empty;
        // Null or empty removes the key rather than storing it, but whitespace-only values are
        // stored.
        if (string.IsNullOrEmpty(value))
        {
            if (scopes.TryGetValue(scope, out var values))
            {
                values.Remove(key);
                if (values.Count == 0)
                {
                    // Dropping empty dictionaries keeps Scopes limited to scopes that still hold
                    // values.
                    scopes.Remove(scope);
                }
            }

            return;
        }

        if (!scopes.TryGetValue(scope, out var scopeValues))
        {
            scopes[scope] = scopeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        scopeValues[key] = value;
    }

    public IEnumerable<KeyValuePair<string, string>> GetValues(string? scopeName = null) =>
        scopes.TryGetValue(scopeName ?? string.Empty, out var values) ? values : new Dictionary<string, string>();

    public PluginConfigurationValues Copy()
    {
        var copy = new PluginConfigurationValues();
        foreach (var scope in scopes)
        {
            // Each scope's dictionary is rebuilt, so later edits to the copy never reach the
            // original.
            copy.scopes.Add(scope.Key,
                new Dictionary<string, string>(scope.Value, StringComparer.OrdinalIgnoreCase));
        }

        return copy;
    }

    public IPluginConfigurationValues Resolve(string? scopeName = null, PluginFormDefinition? defaults = null)
    {
        return new ScopeValues(this, scopeName, defaults);
    }

    private sealed class ScopeValues : IPluginConfigurationValues
    {
        private readonly PluginConfigurationValues values;
        private readonly string? scope;
        private readonly Dictionary<string, string?> defaults = new(StringComparer.OrdinalIgnoreCase);

        internal ScopeValues(PluginConfigurationValues values, string? scope, PluginFormDefinition? form)
        {
            this.values = values;
            this.scope = scope;
            // A later field with the same Id, compared case-insensitively, overwrites the earlier
            // default.
            foreach (var field in form?.Fields ?? Array.Empty<PluginFormField>())
            {
                defaults[field.Id] = field.DefaultValue;
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            value = values.GetValue(key, scope);
            return value.Length > 0;
        }

        private string? GetDefault(string key) =>
            !string.IsNullOrWhiteSpace(key) && defaults.TryGetValue(key, out var value) ? value : null;

        public string GetString(string key, string defaultValue = "") =>
            TryGetValue(key, out var value) ? value : GetDefault(key) ?? defaultValue;

        /// <summary>
        /// A stored value that parses wins; otherwise the form default is tried, so stored "yes"
        /// with default "True" gives true, and null defaults fail to parse.
        /// </summary>
        public bool GetBoolean(string key, bool defaultValue = false) =>
            TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ||
            bool.TryParse(GetDefault(key), out parsed) ? parsed : defaultValue;

        /// <summary>
        /// Same order with invariant-culture integers: stored "12" gives 12, stored "abc" with
        /// default "5" gives 5, neither gives defaultValue.
        /// </summary>
        public int GetInt32(string key, int defaultValue = 0) =>
            TryGetValue(key, out var value) &&
            int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed) ||
            int.TryParse(
                GetDefault(key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed) ? parsed : defaultValue;

        /// <summary>
        /// Writes land in the shared store under this view's scope, so the owner and other views
        /// see them.
        /// </summary>
        public void SetValue(string key, string? value) => values.SetValue(key, value, scope);
    }
}
