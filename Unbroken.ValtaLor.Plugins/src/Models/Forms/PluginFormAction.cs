/*
 * Defines a form element that pairs a label and an optional description with an enabled flag and a
 * delegate. The delegate takes a string-keyed value map and a cancellation token and produces a
 * PluginFormResult. The label and the delegate are required.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Models.Forms;

public sealed class PluginFormAction : PluginFormElement
{
    public bool IsEnabled { get; init; } = true;

    public PluginFormAction(
        PluginText label,
        Func<IReadOnlyDictionary<string, string>, CancellationToken, Task<PluginFormResult>> executeAsync,
        PluginText description = null)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(executeAsync);

        Label = label;
        ExecuteAsync = executeAsync;
        Description = description;
    }

    public override PluginText Label { get; }

    public override PluginText Description { get; }

    public Func<IReadOnlyDictionary<string, string>, CancellationToken, Task<PluginFormResult>> ExecuteAsync { get; }

    /// <summary>
    /// This override only narrows the return type. The base method clones this instance, so the
    /// cast always holds, and the copy shares the same delegate and IsEnabled value.
    /// </summary>
    public override PluginFormAction VisibleWhen(string key, string value)
    {
        return (PluginFormAction)base.VisibleWhen(key, value);
    }
}
