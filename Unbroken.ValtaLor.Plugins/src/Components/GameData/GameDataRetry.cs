namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Provider-offered whole-call retry guidance. ValtaLor remains the authority that decides when work is retried.
/// </summary>
public sealed class GameDataRetry
{
    /// <summary>
    /// Creates provider-offered retry guidance.
    /// </summary>
    /// <param name="retryAfter">Provider-suggested minimum delay. ValtaLor may retry later based on its own policy.</param>
    public GameDataRetry(TimeSpan retryAfter)
    {
        // Zero is allowed and means retry with no delay; negative delays throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(retryAfter, TimeSpan.Zero);
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Gets the provider-suggested minimum delay. ValtaLor may retry later based on its own policy.
    /// </summary>
    public TimeSpan RetryAfter { get; }

    /// <summary>
    /// Gets or initializes whether ValtaLor may retry incomplete whole-call work.
    /// </summary>
    public bool CanRetry { get; init; } = true;

    /// <summary>
    /// Gets or initializes whether this retry spends one of the provider's retry attempts.
    /// </summary>
    public bool CountsAsAttempt { get; init; } = true;
}
