using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace SolraZo.Revit;

/// <summary>Lets the window repaint during long work, giving the dispatcher a short budget at a time.</summary>
internal static class UiPump
{
    public static void Flush(Dispatcher dispatcher)
    {
        try
        {
            // The empty action runs only after queued higher-priority work such as rendering, so
            // waiting lets pending repaints happen; Budget caps the wait.
            dispatcher.Invoke(() => { }, DispatcherPriority.Background, CancellationToken.None, Budget);
        }
        catch (TimeoutException)
        {
        }
    }

    private static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(30);
}

public static class WorkflowController
{
    /// <summary>Makes the Revit main window the owner of the given window.</summary>
    internal static T Owned<T>(T window, UIApplication app) where T : Window
    {
        // An owned window stays above Revit and minimizes with it.
        new WindowInteropHelper(window).Owner = app.MainWindowHandle;
        return window;
    }
}
