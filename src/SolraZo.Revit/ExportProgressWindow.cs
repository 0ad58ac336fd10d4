namespace SolraZo.Revit;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

internal sealed class ExportProgressWindow : Window, IDisposable
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly TextBlock status;
    private bool finished;
    public CancellationToken Token => cancellation.Token;
    public ExportProgressWindow()
    {
        Layout.Style(this, "SolraZo | Preparing export", 500, 230); ResizeMode = ResizeMode.NoResize;
        var stack = new StackPanel { Margin = new Thickness(24) }; Content = stack;
        status = Layout.Text("Reading geometry.", 17);
        stack.Children.Add(status);
        stack.Children.Add(Layout.Text("Revit geometry operations run in the current command. Cancel is handled between elements and cells."));
        var cancel = Layout.Button("Cancel export");
        // Cancel only signals the token. The running export notices it at its next Update call.
        cancel.Click += (_, _) => { cancellation.Cancel(); status.Text = "Canceling after the current geometry operation."; };
        stack.Children.Add(cancel);
        Closing += OnClosing;
    }
    /// <summary>
    /// Closing the window through the title bar is turned into a cancel request while the export
    /// runs; only Dispose, which sets finished first, can actually close it.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e) { if (!finished) { cancellation.Cancel(); e.Cancel = true; } }
    /// <summary>
    /// The empty Background-priority invoke lets pending rendering run, so the new status text
    /// paints during long synchronous work. The method then throws if cancellation was requested.
    /// </summary>
    public void Update(string text) { status.Text = text; Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background); Token.ThrowIfCancellationRequested(); }
    public void Dispose()
    {
        // Setting finished before Close lets OnClosing allow the close; the guard makes a second
        // Dispose a no-op.
        if (finished) return; finished = true; Close(); cancellation.Dispose();
    }
}
