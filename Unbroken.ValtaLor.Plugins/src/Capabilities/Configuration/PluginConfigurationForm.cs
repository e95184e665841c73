/*
 * Describes one plugin configuration form that works in one of two modes, chosen by which
 * constructor builds it. Flat mode keeps a single submit delegate that takes a string-to-string
 * dictionary. Scoped mode keeps load, submit and optional validate delegates that work on
 * PluginConfigurationValues, and it refuses forms that contain secret fields. SupportsScopes
 * reports the mode by whether a load delegate exists. SubmitAsync works only in flat mode and
 * SubmitValuesAsync only in scoped mode; calling the other one throws InvalidOperationException.
 * LoadValuesAsync returns null in flat mode.
 */
using Unbroken.ValtaLor.Plugins.Models.Forms;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Configuration;

public sealed class PluginConfigurationForm
{
    /// <summary>
    /// Set only by the scoped constructor, so null here means flat mode, and SupportsScopes reads
    /// it for that reason.
    /// </summary>
    private readonly Func<CancellationToken, Task<PluginConfigurationValues>>? loadValues;
    private readonly Func<PluginConfigurationValues, CancellationToken, Task<PluginFormResult>>? submitScopes;
    private readonly Func<IPluginConfigurationValues, PluginFormResult>? validate;
    private readonly Func<
        IReadOnlyDictionary<string, string>,
        CancellationToken,
        Task<PluginFormResult>
    >? submit;

    /// <summary>
    /// Wraps the plain strings in PluginText and forwards to the flat constructor; a null
    /// description stays null rather than becoming an empty PluginText.
    /// </summary>
    public PluginConfigurationForm(
        string id,
        string name,
        PluginFormDefinition form,
        Func<
            IReadOnlyDictionary<string, string>,
            CancellationToken,
            Task<PluginFormResult>
        > submit,
        string? description = null
    )
        : this(
            id,
            new PluginText(name),
            form,
            submit,
            description is null ? null : new PluginText(description)
        ) { }

    public PluginConfigurationForm(
        string id,
        PluginText name,
        PluginFormDefinition form,
        Func<
            IReadOnlyDictionary<string, string>,
            CancellationToken,
            Task<PluginFormResult>
        > submit,
        PluginText? description = null
    )
    {
        // The flat constructor leaves loadValues, submitScopes and validate null, which is what
        // makes the scoped members refuse or short-circuit later.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(submit);
        Id = id;
        Name = name;
        Form = form;
        this.submit = submit;
        Description = description;
    }

    public PluginConfigurationForm(
        string id,
        PluginText name,
        PluginFormDefinition form,
        Func<CancellationToken, Task<PluginConfigurationValues>> loadValues,
        Func<PluginConfigurationValues, CancellationToken, Task<PluginFormResult>> submit,
        Func<IPluginConfigurationValues, PluginFormResult>? validate,
        PluginText? description = null
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(loadValues);
        ArgumentNullException.ThrowIfNull(submit);
        // A single Secret field anywhere in the form fails construction, and this runs before any
        // property is assigned, so no half-built scoped form exists.
        foreach (var field in form.Fields)
        {
            if (field.Type == PluginFormFieldType.Secret)
                throw new ArgumentException(
                    "Scoped configuration cannot store secrets. Use a connection form and secret store.",
                    nameof(form)
                );
        }

        Id = id;
        Name = name;
        Form = form;
        Description = description;
        this.loadValues = loadValues;
        submitScopes = submit;
        this.validate = validate;
    }

    /// <summary>
    /// True only for instances built by the scoped constructor, because only that one assigns
    /// loadValues.
    /// </summary>
    public bool SupportsScopes => loadValues is not null;

    public async Task<PluginConfigurationValues?> LoadValuesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked before the mode, so a cancelled token throws even on a flat form
        // that would otherwise return null.
        cancellationToken.ThrowIfCancellationRequested();
        if (loadValues is null)
            return null;
        // A null from the delegate is turned into an exception, so a null result from this method
        // always means flat mode, never an empty load.
        return await loadValues(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The configuration form returned no values.");
    }

    public PluginFormResult ValidateValues(IPluginConfigurationValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // With no validate delegate, every value set passes as PluginFormResult(true); a delegate
        // that returns null throws rather than counting as a pass.
        return validate is null
            ? new PluginFormResult(true)
            : validate(values) ?? throw new InvalidOperationException(
                "The configuration form returned no validation result."
            );
    }

    public Task<PluginFormResult> SubmitValuesAsync(PluginConfigurationValues values, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(values);
        cancellationToken.ThrowIfCancellationRequested();
        // On a flat form submitScopes is null, so this throws instead of falling back to the
        // dictionary submit delegate.
        return (submitScopes ?? throw new InvalidOperationException(
            "This configuration form uses flat submissions."
        )).Invoke(values, cancellationToken);
    }

    public PluginText? Description { get; }
    public PluginFormDefinition Form { get; }
    public string Id { get; }
    public PluginText Name { get; }

    public Task<PluginFormResult> SubmitAsync(
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(values);
        cancellationToken.ThrowIfCancellationRequested();
        // Mirror of SubmitValuesAsync: on a scoped form submit is null and this throws.
        return (submit ?? throw new InvalidOperationException("This configuration form uses scoped submissions."))(values, cancellationToken);
    }
}
