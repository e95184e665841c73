/*
 * Shows an Image that lives on a separate rendering dispatcher inside this UI-thread element: a
 * HostVisual is its sole visual and logical child, and a VisualTargetPresentationSource created on
 * the other dispatcher roots the Image there. Measure and arrange are forwarded to the Image
 * through dispatcher invokes, with NaturalSize and the last usable arrange size as fallback
 * sizing. A new source is often held pending and applied only by an arrange of at least 2×2,
 * driven by Render-priority reveal passes. A version counter lets the optional source-applied
 * callback fire only for the newest SetSource call.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal sealed class ThreadSeparatedImage : FrameworkElement, IDisposable
{
    /// <summary>
    /// Width and height used by the last fallback in GetHostDesiredSize, so that branch never
    /// measures to zero.
    /// </summary>
    private const double DeferredPlaceholderLength = 1d;
    /// <summary>
    /// Lengths below this, NaN or infinite count as unusable in IsUsableLength, IsUsableSize and
    /// IsDeferredRevealSize.
    /// </summary>
    private const double MinimumDeferredRevealLength = 2d;
    /// <summary>
    /// Caps how often TryApplyDeferredSource re-queues itself after a reset, so a source that never
    /// gets a usable arrange stops retrying.
    /// </summary>
    private const int MaxDeferredLayoutRetries = 2;
    /// <summary>
    /// Static, so loading and unloading are serialized across all instances, not just within one
    /// element.
    /// </summary>
    private static readonly Lock StaticLock = new();
    private HostVisual? _hostVisual;
    private Image? _image;
    private VisualTargetPresentationSource? _visualTargetPresentationSource;
    private Dispatcher? _renderingDispatcher;
    private FrameworkElement? _targetElement;
    private Size _lastUsableArrangeSize;
    private Size _naturalSize;
    private ImageSource? _source;
    private Action? _sourceAppliedCallback;
    /// <summary>
    /// Bumped by each SetSource call that gets past the first no-op check;
    /// CompleteSourceApplication fires the callback only if the version it captured is still
    /// current.
    /// </summary>
    private long _sourceApplicationVersion;
    private Stretch _stretch = Stretch.Uniform;
    private int _deferredLayoutRetryCount;
    /// <summary>
    /// True while _source is set but not yet handed to the Image; ArrangeOverride clears it once it
    /// applies the source.
    /// </summary>
    private bool _applySourceAfterArrange;
    /// <summary>
    /// Keeps at most one reveal pass queued at a time.
    /// </summary>
    private bool _deferredSourceRevealQueued;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so Dispose runs its body once.
    /// </summary>
    private int _disposeStarted;

    public static Dispatcher? CommonDispatcher => PresentationDispatcher.Shared.GetDispatcher();

    public ImageSource? Source
    {
        get => _source;
        set => SetSource(value, null);
    }

    internal void SetSource(ImageSource? value, Action? sourceApplied = null)
    {
        // Same source and no callback: nothing new to apply, but if the source is still pending,
        // layout is nudged and the retry budget restarts.
        if (ReferenceEquals(_source, value) && sourceApplied is null)
        {
            if (value is not null && _applySourceAfterArrange)
            {
                InvalidateHostLayout();
                ScheduleDeferredSourceReveal(resetRetryCount: true);
            }

            return;
        }

        // The previous callback is replaced, so only the newest caller is notified; the new
        // version makes completions captured by earlier calls stale.
        var sourceApplicationVersion = Interlocked.Increment(ref _sourceApplicationVersion);
        _sourceAppliedCallback = sourceApplied;

        // Same source with a new callback completes at once unless the source is still pending, in
        // which case ArrangeOverride completes it later.
        if (ReferenceEquals(_source, value))
        {
            if (value is not null && _applySourceAfterArrange)
            {
                InvalidateHostLayout();
                ScheduleDeferredSourceReveal(resetRetryCount: true);
                return;
            }

            CompleteSourceApplication(value, sourceApplicationVersion);
            return;
        }

        // True only for null to non-null or back; e.g. null to bitmap A is a change, bitmap A to
        // bitmap B is not.
        var hasSourcePresenceChanged = (_source is null) != (value is null);
        _source = value;
        if (value is null)
        {
            // Forgetting the arrange size keeps GetHostDesiredSize from reserving space for
            // content that is gone.
            _lastUsableArrangeSize = default;
        }

        // No Image yet: the source is remembered for LoadThreadSeparatedControl to mark pending,
        // and completion is reported now since there is nothing to apply.
        if (_image is null)
        {
            _applySourceAfterArrange = value is not null;

            if (hasSourcePresenceChanged)
            {
                InvalidateHostLayout();
            }

            if (_applySourceAfterArrange)
            {
                ScheduleDeferredSourceReveal(resetRetryCount: true);
            }

            CompleteSourceApplication(value, sourceApplicationVersion);
            return;
        }

        // A source appearing, or replacing one that is still pending, is not set directly but left
        // for the next arrange of at least 2×2.
        if (value is not null && (hasSourcePresenceChanged || _applySourceAfterArrange))
        {
            _applySourceAfterArrange = true;
            InvalidateHostLayout();
            ScheduleDeferredSourceReveal(resetRetryCount: true);
            return;
        }

        // Remaining cases: replacing a shown source, or clearing one, is set synchronously on the
        // rendering dispatcher, and an already queued reveal pass will find nothing pending.
        _applySourceAfterArrange = false;
        _deferredSourceRevealQueued = false;
        _deferredLayoutRetryCount = 0;
        var applied = false;
        _ = _image.Dispatcher.TryInvoke(() =>
        {
            if (_image is not null)
            {
                _image.Source = value;
                applied = true;
            }
        });

        if (hasSourcePresenceChanged)
        {
            InvalidateHostLayout();
        }

        // Completion is withheld only when the invoke did not run while the Image still exists.
        if (applied || _image is null)
        {
            CompleteSourceApplication(value, sourceApplicationVersion);
        }
    }

    /// <summary>
    /// Gets or sets the actual decoded/display size of the image content.
    /// <para>
    /// This is layout metadata; the retained <see cref="Image"/> renders the
    /// source and applies the stretch.
    /// </para>
    /// </summary>
    public Size NaturalSize
    {
        get => _naturalSize;
        set
        {
            if (_naturalSize == value)
            {
                return;
            }

            _naturalSize = value;
            // Only the host's fallback sizing reads this, so a change just invalidates layout.
            InvalidateHostLayout();
        }
    }

    public Stretch Stretch
    {
        get => _stretch;
        set
        {
            if (_stretch == value)
            {
                return;
            }

            _stretch = value;
            // Without an Image the value is kept and copied into the Image when
            // LoadThreadSeparatedControl creates it.
            if (_image is null)
            {
                InvalidateHostLayout();
                return;
            }

            _ = _image.Dispatcher.TryInvoke(() =>
            {
                if (_image is not null)
                {
                    _image.Stretch = value;
                }
            });
            InvalidateHostLayout();
        }
    }

    /// <summary>
    /// The HostVisual is the sole child; GetVisualChild must agree with this count.
    /// </summary>
    protected override int VisualChildrenCount => _hostVisual is null ? 0 : 1;
    protected override IEnumerator LogicalChildren
    {
        get
        {
            if (_hostVisual is not null)
            {
                yield return _hostVisual;
            }
        }
    }

    protected override void OnInitialized(EventArgs e)
    {
        // Attached once here and detached in Dispose; each load and unload builds and tears down
        // the rendering-thread Image.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        SizeChanged += OnSizeChanged;
        base.OnInitialized(e);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Not loaded: size from NaturalSize and the remembered arrange size instead of measuring
        // the Image.
        if (_targetElement is not { } targetElement)
        {
            return GetHostDesiredSize(availableSize);
        }

        var desiredSize = default(Size);
        var didMeasure = targetElement.Dispatcher.TryInvoke(() =>
        {
            var image = _image;
            var source = _source;
            // A pending source is put on the Image only for the duration of Measure so the desired
            // size reflects it, then restored in finally, leaving ArrangeOverride as the place
            // where the shown source changes.
            var shouldTemporarilyApplySource =
                _applySourceAfterArrange
                && source is not null
                && image is not null
                && !ReferenceEquals(image.Source, source);
            var previousSource = shouldTemporarilyApplySource ? image!.Source : null;
            if (shouldTemporarilyApplySource)
            {
                image!.Source = source;
            }

            try
            {
                targetElement.Measure(availableSize);
                desiredSize = targetElement.DesiredSize;
            }
            finally
            {
                if (shouldTemporarilyApplySource)
                {
                    image!.Source = previousSource;
                }
            }
        });
        // A failed invoke, or a desired size under 2 on either side, falls back to the host
        // estimate; e.g. an empty Image measuring 0×0 is replaced by sizing from NaturalSize.
        return didMeasure && IsUsableSize(desiredSize) ? desiredSize : GetHostDesiredSize(availableSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var targetElement = _targetElement;
        var image = _image;
        var source = _source;
        // Read before the cross-thread arrange, so a SetSource that lands meanwhile makes this
        // completion stale.
        var sourceApplicationVersion = Volatile.Read(in _sourceApplicationVersion);
        // The pending source is revealed only with a finite final size of at least 2×2; e.g. an
        // arrange at 1×1 leaves it pending for a later pass.
        var shouldApplyDeferredSource =
            _applySourceAfterArrange
            && source is not null
            && image is not null
            && IsDeferredRevealSize(finalSize);
        var deferredSource = shouldApplyDeferredSource ? source : null;
        if (IsDeferredRevealSize(finalSize))
        {
            _lastUsableArrangeSize = finalSize;
        }

        var didArrange = false;
        if (targetElement is not null)
        {
            didArrange = targetElement.Dispatcher.TryInvoke(() =>
            {
                // Arrange and source assignment run in the same invoke on the rendering
                // dispatcher, arrange first.
                targetElement.Arrange(new Rect(finalSize));
                if (shouldApplyDeferredSource)
                {
                    image!.Source = deferredSource;
                }
            });
        }

        // Flags are cleared only if the invoke ran; otherwise the source stays pending for the
        // next reveal pass.
        if (didArrange && shouldApplyDeferredSource)
        {
            _applySourceAfterArrange = false;
            _deferredSourceRevealQueued = false;
            _deferredLayoutRetryCount = 0;
            CompleteSourceApplication(deferredSource, sourceApplicationVersion);
        }

        // The host always takes finalSize, whatever the Image arranged to.
        return finalSize;
    }

    protected override Visual GetVisualChild(int index)
    {
        if (index == 0 && _hostVisual is not null)
        {
            return _hostVisual;
        }

        throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>
    /// Disposes any thread-related resources retained by this element.
    /// </summary>
    public void Dispose()
    {
        // Handlers are detached before teardown so a later Loaded cannot rebuild the Image;
        // LoadThreadSeparatedControl also checks IsDisposed.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        IsVisibleChanged -= OnIsVisibleChanged;
        SizeChanged -= OnSizeChanged;
        UnloadThreadSeparatedControl();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loading first creates _image, so the reveal pass that follows has a target to lay out.
        LoadThreadSeparatedControl();
        ScheduleDeferredSourceReveal(resetRetryCount: true);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        UnloadThreadSeparatedControl();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming visible restarts reveal, since TryApplyDeferredSource does nothing while
        // hidden.
        if (e.NewValue is true)
        {
            ScheduleDeferredSourceReveal(resetRetryCount: true);
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A size change is a new chance to reach a usable arrange, so the retry budget restarts.
        _deferredLayoutRetryCount = 0;
        TryApplyDeferredSource();
    }

    private void LoadThreadSeparatedControl()
    {
        using var _ = StaticLock.EnterScope();
        // Skipped after Dispose, while already loaded, or in the designer.
        if (IsDisposed || _targetElement is not null || DesignerProperties.GetIsInDesignMode(this))
        {
            return;
        }

        if (!PresentationDispatcher.Shared.TryGetOrCreateDispatcher(out var dispatcher))
        {
            // Without a rendering dispatcher the element stays empty and sizes itself by the
            // fallback rules.
            return;
        }

        _renderingDispatcher = dispatcher;
        // The HostVisual is created and attached on the UI thread; the Image and the presentation
        // source that wraps it are created on the rendering dispatcher inside the invoke.
        _hostVisual = new HostVisual();
        AddLogicalChild(_hostVisual);
        AddVisualChild(_hostVisual);

        if (!dispatcher.TryInvoke(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                // The Image starts without a source so content arrives only through the deferred
                // reveal; Stretch is copied from this element.
                _image = new Image
                {
                    Source = null,
                    Stretch = Stretch,
                };
                _visualTargetPresentationSource = new VisualTargetPresentationSource(_hostVisual)
                {
                    RootVisual = _image,
                };
                _targetElement = _image;
            })
            || _targetElement is null)
        {
            // The invoke failed or saw a disposal, so the child registration is undone and the
            // element stays unloaded.
            RemoveLogicalChild(_hostVisual);
            RemoveVisualChild(_hostVisual);
            _hostVisual = null;
            return;
        }

        // A source set before loading is now pending against the new Image.
        _applySourceAfterArrange = _source is not null;
        InvalidateHostLayout();
        ScheduleDeferredSourceReveal(resetRetryCount: true);
    }

    private void InvalidateHostLayout()
    {
        // Callable from any thread; off the UI thread the invalidation is posted at Render
        // priority and rechecks disposal when it runs.
        if (IsDisposed || Dispatcher.HasShutdownStartedOrFinished())
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            InvalidateElementLayout();
            return;
        }

        _ = Dispatcher.TryBeginInvoke(DispatcherPriority.Render, () =>
        {
            if (IsDisposed)
            {
                return;
            }

            InvalidateElementLayout();
        });
    }

    private void InvalidateElementLayout()
    {
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();
    }

    private void ScheduleDeferredSourceReveal(bool resetRetryCount = false)
    {
        if (resetRetryCount)
        {
            _deferredLayoutRetryCount = 0;
        }

        if (IsDisposed || _deferredSourceRevealQueued)
        {
            return;
        }

        _deferredSourceRevealQueued = true;
        if (Dispatcher.TryBeginInvoke(DispatcherPriority.Render, () =>
        {
            // Cleared before running so TryApplyDeferredSource can queue the next retry.
            _deferredSourceRevealQueued = false;
            if (IsDisposed)
            {
                return;
            }

            TryApplyDeferredSource();
        }))
        {
            return;
        }

        // Posting failed, so the flag is reset and a later call can try again.
        _deferredSourceRevealQueued = false;
    }

    private void TryApplyDeferredSource()
    {
        // Acts only while a source is pending and the element is loaded, visible and has a
        // rendering-thread Image.
        if (IsDisposed
            || !_applySourceAfterArrange
            || _source is null
            || _image is null
            || _targetElement is null
            || !IsLoaded
            || !IsVisible)
        {
            return;
        }

        // A RenderSize of at least 2×2 becomes the fallback measure size, so the next measure can
        // reserve real space even if the Image reports nothing.
        if (IsDeferredRevealSize(RenderSize))
        {
            _lastUsableArrangeSize = RenderSize;
        }

        // Invalidation makes WPF run MeasureOverride and ArrangeOverride again, and
        // ArrangeOverride is what applies the source; once it does, later passes return early.
        InvalidateHostLayout();

        // After a reset, passes run with counts 0, 1 and 2; the third stops re-queuing.
        if (_deferredLayoutRetryCount < MaxDeferredLayoutRetries)
        {
            _deferredLayoutRetryCount++;
            ScheduleDeferredSourceReveal();
        }
    }

    /// <summary>
    /// Fallback order: NaturalSize fitted to the available space, the full available size when both
    /// sides are usable, one available side paired with the remembered arrange size, the remembered
    /// size itself, then at least 1×1. E.g. available 400×∞, no NaturalSize, remembered 640×360
    /// gives 400×360.
    /// </summary>
    private Size GetHostDesiredSize(Size availableSize)
    {
        var width = IsUsableLength(availableSize.Width) ? availableSize.Width : 0;
        var height = IsUsableLength(availableSize.Height) ? availableSize.Height : 0;
        if (TryGetNaturalDesiredSize(width, height, out var naturalDesiredSize))
        {
            return naturalDesiredSize;
        }

        if (width > 0 && height > 0)
        {
            return new Size(width, height);
        }

        if (IsUsableLength(width) && IsUsableLength(_lastUsableArrangeSize.Height))
        {
            return new Size(width, _lastUsableArrangeSize.Height);
        }

        if (IsUsableLength(height) && IsUsableLength(_lastUsableArrangeSize.Width))
        {
            return new Size(_lastUsableArrangeSize.Width, height);
        }

        if (IsDeferredRevealSize(_lastUsableArrangeSize))
        {
            return _lastUsableArrangeSize;
        }

        return new Size(Math.Max(DeferredPlaceholderLength, width), Math.Max(DeferredPlaceholderLength, height));
    }

    /// <summary>
    /// Both sides usable: Uniform fits, any other Stretch fills; e.g. natural 1920×1080 in 400×400
    /// scales by min(0.208, 0.370) to 400×225. One side: the other follows the aspect ratio unless
    /// Stretch is None. Neither: the natural size itself.
    /// </summary>
    private bool TryGetNaturalDesiredSize(double width, double height, out Size desiredSize)
    {
        desiredSize = default;
        if (!IsUsableSize(_naturalSize))
        {
            return false;
        }

        if (IsUsableLength(width) && IsUsableLength(height))
        {
            desiredSize = Stretch == Stretch.Uniform
                ? ScaleUniform(_naturalSize, width, height)
                : new Size(width, height);
            return true;
        }

        if (IsUsableLength(width))
        {
            desiredSize = Stretch == Stretch.None
                ? new Size(width, _naturalSize.Height)
                : new Size(width, width / _naturalSize.Width * _naturalSize.Height);
            return true;
        }

        if (IsUsableLength(height))
        {
            desiredSize = Stretch == Stretch.None
                ? new Size(_naturalSize.Width, height)
                : new Size(height / _naturalSize.Height * _naturalSize.Width, height);
            return true;
        }

        desiredSize = _naturalSize;
        return true;
    }

    private static Size ScaleUniform(Size source, double availableWidth, double availableHeight)
    {
        var scale = Math.Min(availableWidth / source.Width, availableHeight / source.Height);
        return new Size(source.Width * scale, source.Height * scale);
    }

    /// <summary>
    /// True when both sides are finite and at least 2.
    /// </summary>
    private static bool IsDeferredRevealSize(Size size) =>
        size.Width >= MinimumDeferredRevealLength
        && size.Height >= MinimumDeferredRevealLength
        && !double.IsNaN(size.Width)
        && !double.IsNaN(size.Height)
        && !double.IsInfinity(size.Width)
        && !double.IsInfinity(size.Height);

    private static bool IsUsableSize(Size size)
    {
        return IsUsableLength(size.Width)
            && IsUsableLength(size.Height);
    }

    private static bool IsUsableLength(double value)
    {
        return value >= MinimumDeferredRevealLength && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private void UnloadThreadSeparatedControl()
    {
        ImageSource? source;
        long sourceApplicationVersion;
        // Under the static lock the host child is detached and the Image and presentation source
        // are released on the rendering dispatcher; _source is kept so a later load can show it
        // again.
        using (StaticLock.EnterScope())
        {
            _targetElement = null;
            _lastUsableArrangeSize = default;
            if (_hostVisual is not null)
            {
                RemoveLogicalChild(_hostVisual);
                RemoveVisualChild(_hostVisual);
                _hostVisual = null;
            }

            if (_renderingDispatcher is { } dispatcher)
            {
                _ = dispatcher.TryInvoke(() =>
                {
                    if (_image is not null)
                    {
                        _image.Source = null;
                    }
                    _visualTargetPresentationSource?.Dispose();
                    _visualTargetPresentationSource = null;
                    _image = null;
                });
            }

            _renderingDispatcher = null;

            // Captured under the lock so completion can run after the lock is released.
            source = _source;
            sourceApplicationVersion = Volatile.Read(in _sourceApplicationVersion);
        }

        // A caller still waiting on a pending source is notified here, if no newer SetSource has
        // happened.
        CompleteSourceApplication(source, sourceApplicationVersion);
    }

    private void CompleteSourceApplication(ImageSource? source, long sourceApplicationVersion)
    {
        // E.g. ArrangeOverride captured version 5, a SetSource meanwhile raised it to 6: this
        // completion is ignored.
        if (sourceApplicationVersion != Volatile.Read(in _sourceApplicationVersion) || !ReferenceEquals(_source, source))
        {
            return;
        }

        var callback = _sourceAppliedCallback;
        // Cleared before invoking, so the callback fires at most once.
        _sourceAppliedCallback = null;
        callback?.Invoke();
    }

    private bool IsDisposed => Volatile.Read(in _disposeStarted) != 0;
}
