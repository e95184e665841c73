/*
 * Adapts a VisualTarget into a PresentationSource so visuals owned by another thread can be rooted
 * under a HostVisual. Root changes are reported through RootChanged; after disposal the root
 * getter returns null and the setter is ignored, and an ObjectDisposedException from the target is
 * handled the same way.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal sealed class VisualTargetPresentationSource : PresentationSource, IDisposable
{
    private readonly VisualTarget _visualTarget;
    private int _disposeStarted;

    public VisualTargetPresentationSource(HostVisual hostVisual)
    {
        _visualTarget = new VisualTarget(hostVisual);
        // Registers with WPF's presentation sources; Dispose pairs it with RemoveSource.
        AddSource();
    }

    public override Visual? RootVisual
    {
        get
        {
            if (IsDisposed)
            {
                return null;
            }

            try
            {
                return _visualTarget.RootVisual;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }
        set
        {
            if (IsDisposed)
            {
                return;
            }

            Visual rootVisual;
            try
            {
                rootVisual = _visualTarget.RootVisual;
                _visualTarget.RootVisual = value;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The old root is captured before assignment so RootChanged gets both old and new
            // values.
            RootChanged(rootVisual, value);
        }
    }

    public override bool IsDisposed => Volatile.Read(in _disposeStarted) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // The root is detached and reported before the source is unregistered and the VisualTarget
        // disposed.
        ClearRootVisual();
        RemoveSource();
        _visualTarget.Dispose();
    }

    protected override CompositionTarget GetCompositionTargetCore()
    {
        return _visualTarget;
    }

    private void ClearRootVisual()
    {
        try
        {
            var rootVisual = _visualTarget.RootVisual;
            _visualTarget.RootVisual = null;
            RootChanged(rootVisual, null);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
