/*
 * Connects the studio window's controls to its state: the project scope, the saved settings, the
 * print options, the draft source choice, and the camera and cut used by the preview. Most
 * handlers change one field and then call the shared routines in a fixed order: Persist to save,
 * Show* to redraw a list, and Changed to react to the new input. The loading flag is raised while
 * the code fills controls itself, and handlers that check it skip their work. Long tasks (build,
 * save, slicer, ordering) run as awaited async handlers, and work holds the running task so Cancel
 * and window closing can stop it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed partial class StudioWindow : Window
{
    private void HelpClicked(object sender, RoutedEventArgs e) => OpenHelp(null);

    private void LicenseClicked(object sender, RoutedEventArgs e) => OpenLicense();

    /// <summary>
    /// The item's Tag must hold a boxed long, or the unboxing cast throws.
    /// </summary>
    private bool IsCurrentView(ComboBoxItem item) => (long)item.Tag == host.ViewId;

    private void ReviewClicked(object sender, RoutedEventArgs e) => ReviewElements();

    private void PickClicked(object sender, RoutedEventArgs e) => RequestPick();

    private void GenericOnlyChecked(object sender, RoutedEventArgs e)
    {
        project.PickGenericOnly = true;
        Persist();
    }

    private void GenericOnlyUnchecked(object sender, RoutedEventArgs e)
    {
        project.PickGenericOnly = false;
        Persist();
    }

    private void ClearChoicesClicked(object sender, RoutedEventArgs e)
    {
        // Clearing, saving, redrawing the scope and then calling Changed keeps the saved project,
        // the list and the rest of the window in step.
        project.Choices.Clear();
        Persist();
        ShowScope();
        Changed();
    }

    private void TypicalWallClicked(object sender, RoutedEventArgs e) => wall.Text = F(TypicalWall());

    private void KeepPickClicked(object sender, RoutedEventArgs e) => RequestKeepPick();

    private void ClearKeepClicked(object sender, RoutedEventArgs e)
    {
        project.KeepUndersides.Clear();
        Persist();
        ShowKeep();
        Changed();
    }

    private void ResetOptionsClicked(object sender, RoutedEventArgs e)
    {
        // Unlike the Advanced reset, this also calls ModeChanged after the recommended options are
        // loaded back into the controls.
        options = Recommended();
        LoadOptions();
        ModeChanged();
        Changed();
    }

    private void ResetAdvancedClicked(object sender, RoutedEventArgs e)
    {
        options = Recommended();
        LoadOptions();
        Changed();
    }

    private void ColourByChanged(object sender, SelectionChangedEventArgs e)
    {
        // The choice is stored as the string "Added" or "Model" and saved at once, then the layer
        // rows are rebuilt with the new colouring.
        settings.ColourBy = ByAdded ? "Added" : "Model";
        settings.Save(host.SettingsPath);
        BuildLayers();
    }

    private void LayerLinesChecked(object sender, RoutedEventArgs e)
    {
        layerLines = true;
        BuildLayers();
    }

    private void LayerLinesUnchecked(object sender, RoutedEventArgs e)
    {
        layerLines = false;
        BuildLayers();
    }

    private void ViewSizeChanged(object sender, SizeChangedEventArgs e) => Camera();

    /// <summary>
    /// Rows are hidden only in Added colouring; in Model colouring every key is shown whatever
    /// hiddenRows holds.
    /// </summary>
    private bool IsRowShown(string key) => !ByAdded || !hiddenRows.Contains(key);

    /// <summary>
    /// InvokeAsync queues the fallback on the window's dispatcher, so UseWpfPreview runs on the UI
    /// thread whichever thread reports the failure.
    /// </summary>
    private void GpuFailed(string problem) => Dispatcher.InvokeAsync(() => UseWpfPreview(problem));

    private void ReleaseGpu(object sender, EventArgs e)
    {
        // Setting gpu to null makes CutChanged take the debounced timer path from then on.
        gpu?.Dispose();
        gpu = null;
    }

    private void ViewMouseDown(object sender, MouseButtonEventArgs e)
    {
        drag = e.GetPosition(viewHost);
        // Capturing the mouse keeps move and up events coming while the pointer leaves the view
        // during a drag.
        viewHost.CaptureMouse();
    }

    private void ViewMouseUp(object sender, MouseButtonEventArgs e)
    {
        drag = null;
        viewHost.ReleaseMouseCapture();
    }

    private void ViewMouseMove(object sender, MouseEventArgs e)
    {
        // drag is null unless a press began in the view, and it is moved to the latest point each
        // time, so each move rotates by the step since the previous event: 10 px right lowers yaw
        // by 4, and pitch stays inside ±89.9.
        if (drag is not Point start || e.LeftButton != MouseButtonState.Pressed) return;
        Point now = e.GetPosition(viewHost);
        yaw -= (now.X - start.X) * 0.4;
        pitch = Math.Clamp(pitch + (now.Y - start.Y) * 0.4, -89.9, 89.9);
        drag = now;
        Camera();
    }

    private void ViewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each notch scales zoom by 0.88 (wheel up) or 1.14 (down), kept within 0.15 to 4; three
        // notches up from 1 give about 0.68.
        zoom = Math.Clamp(zoom * (e.Delta > 0 ? 0.88 : 1.14), 0.15, 4);
        Camera();
    }

    private void CutTimerTick(object sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per burst of slider moves.
        cutTimer.Stop();
        ApplyCut();
    }

    private void CutChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        CutText();
        // The GPU preview applies the cut at once; the WPF preview restarts the timer, so the cut
        // is applied only after the slider has rested for one interval.
        if (gpu != null)
        {
            ApplyCut();
            return;
        }
        cutTimer.Stop();
        cutTimer.Start();
    }

    private void CutWheel(object sender, MouseWheelEventArgs e)
    {
        // One notch moves the cut 5 layers, or 25 with Shift: with 0.2 mm layers that is 1 mm or 5
        // mm. Math.Sign ignores the size of the wheel delta, the result is clamped to the slider's
        // range, and Handled keeps the wheel from reaching enclosing controls.
        double step = PrintLayerMm * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 25 : 5);
        cutSlider.Value = Math.Clamp(cutSlider.Value + Math.Sign(e.Delta) * step, cutSlider.Minimum, cutSlider.Maximum);
        e.Handled = true;
    }

    private async void BuildClicked(object sender, RoutedEventArgs e) => await Build();

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        work?.Cancel();
        progressMessage = "Cancelling after the current step…";
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    private async void RebuildClicked(object sender, RoutedEventArgs e) => await Build();

    private async void SaveClicked(object sender, RoutedEventArgs e) => await Save();

    private async void SlicerClicked(object sender, RoutedEventArgs e) => await OpenInSlicer();

    private async void OrderClicked(object sender, RoutedEventArgs e) => await OrderFromAlrevio(null);

    private async void OrdersClicked(object sender, RoutedEventArgs e) => await ShowAlrevioOrders();

    private void SimpleModeChecked(object sender, RoutedEventArgs e)
    {
        settings.Professional = false;
        ModeChanged();
    }

    private void ProfessionalModeChecked(object sender, RoutedEventArgs e)
    {
        settings.Professional = true;
        ModeChanged();
    }

    private void ViewPicked(object sender, SelectionChangedEventArgs e)
    {
        // The handler skips its work while loading, when the item's Tag is not a long, and when
        // the view is already current.
        if (loading || viewPicker.SelectedItem is not ComboBoxItem { Tag: long id } || id == host.ViewId) return;
        host.ViewId = id;
        project.ViewId = id;
        bool wasLoading = loading;
        // Raising loading makes the extent change below pass through ExtentChanged without a
        // second refresh; the draft is set once here instead.
        loading = true;
        UpdateExtentItems();
        FitExtent();
        loading = wasLoading;
        RefreshScope(false);
    }

    /// <summary>
    /// Fits the extent to the view, at open and when the view changes, and sets the draft's from it.
    /// </summary>
    private void FitExtent()
    {
        // Extent indexes are 0 visible in the view, 1 selected elements, 2 section box. If a section
        // is chosen but the crop box is shown, or the new view has no active section box while the section box
        // is shown, the extent moves to 2 or 0.
        if (SectionChosen && extent.SelectedIndex == 0 || !host.SectionBoxActive && extent.SelectedIndex == 2)
            extent.SelectedIndex = SectionChosen ? 2 : 0;
        draft = draft with
        {
            ExtentMode = extent.SelectedIndex switch
            {
                1 => GeometryExtentMode.CurrentSelection,
                2 => GeometryExtentMode.SectionBox,
                _ => GeometryExtentMode.Active3DView
            }
        };
    }

    private void ExtentChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loading)
        {
            draft = draft with
            {
                ExtentMode = extent.SelectedIndex switch
                {
                    1 => GeometryExtentMode.CurrentSelection,
                    2 => GeometryExtentMode.SectionBox,
                    _ => GeometryExtentMode.Active3DView
                }
            };
            RefreshScope(false);
        }
    }

    private void PrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loading || printer.SelectedIndex < 0) return;
        // The box's items must be in the same order as PrinterPresets.All. "Custom printer" leaves
        // the typed bed size alone.
        PrinterPreset preset = PrinterPresets.All[printer.SelectedIndex];
        if (preset.Name != "Custom printer")
        {
            loading = true;
            bedX.Text = F(preset.BedX);
            bedY.Text = F(preset.BedY);
            bedZ.Text = F(preset.BedZ);
            loading = false;
        }
        Changed();
    }

    private void PrinterNameChanged(object sender, TextChangedEventArgs e)
    {
        if (!loading) { SyncPrinterName(); Changed(); }
    }

    private void SettingTextChanged(object sender, TextChangedEventArgs e) => Changed();

    private void NozzleTextChanged(object sender, TextChangedEventArgs e) => NozzleChanged();

    /// <summary>
    /// The update is deferred through the dispatcher so it runs after the selection change has
    /// finished and the box's values are current.
    /// </summary>
    private void NozzlePicked(object sender, SelectionChangedEventArgs e) => Dispatcher.BeginInvoke(new Action(NozzleChanged));

    private void SettingPicked(object sender, SelectionChangedEventArgs e) => Dispatcher.BeginInvoke(new Action(Changed));

    private void SuggestScaleClicked(object sender, RoutedEventArgs e) => SuggestScale();

    private void OptionTextChanged(object sender, TextChangedEventArgs e) => ReadOptions();

    private void OptionPicked(object sender, SelectionChangedEventArgs e) => ReadOptions();

    private void OptionToggled(object sender, RoutedEventArgs e) => ReadOptions();

    private void RailingsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loading || railingsBox.SelectedIndex < 0) return;
        // The box's item order must match the RailingStyle values, since the index is cast
        // straight to the enum.
        project.Railings = (RailingStyle)railingsBox.SelectedIndex;
        options = options with { Railings = project.Railings };
        Persist();
        Changed();
    }

    private void HelpKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F1) return;
        // The key comes from the open tooltip first, then from the element that got the key, then
        // from the focused element. All three may be null, which is the same argument the Help
        // button passes.
        OpenHelp(openTip ?? HelpKeyAt(e.OriginalSource as DependencyObject)
            ?? HelpKeyAt(Keyboard.FocusedElement as DependencyObject));
        e.Handled = true;
    }

    private void SaveProfileClicked(object sender, RoutedEventArgs e) => SaveProfile();

    private void ProfilePicked(object sender, SelectionChangedEventArgs e) => ApplyProfile();

    /// <summary>
    /// Background priority lets pending input and rendering run before the scope is refreshed.
    /// </summary>
    private void RefreshClicked(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() => RefreshScope(true)), DispatcherPriority.Background);

    private async void AccountClicked(object sender, RoutedEventArgs e) => await StartAccount();

    private void WindowClosing(object sender, CancelEventArgs e)
    {
        // While work runs, the close is refused and cancellation is requested, so the window stays
        // open. The project is saved only on a close that goes through.
        if (work != null)
        {
            e.Cancel = true;
            work.Cancel();
            return;
        }
        Persist();
    }

    private static Func<PrintView, bool> IsView(long saved) => v => v.Id == saved;

    /// <summary>
    /// The notes area may take up to 40% of the preview column's height but never less than 150: a
    /// 600 column gives 240, and a 300 column gives 150.
    /// </summary>
    private static SizeChangedEventHandler FitNotes(ScrollViewer notesScroll, Grid previewColumn) =>
        (_, _) => notesScroll.MaxHeight = Math.Max(150, previewColumn.ActualHeight * 0.4);

    private RoutedEventHandler LinesWallClicked(int count) => (_, _) =>
    {
        // syncingWall stops these buttons from overwriting the wall text while it is being synced.
        if (!syncingWall) wall.Text = F(LinesWall(count));
    };

    private RoutedEventHandler CameraPreset(double y, double p) => (_, _) =>
    {
        yaw = y;
        pitch = p;
        // A preset view also resets zoom, so the model is framed the same way each time.
        zoom = 1;
        Camera();
    };

    private RoutedEventHandler PresetChecked(SourcePreset preset) => (_, _) =>
    {
        if (loading) return;
        // The site is included for every preset except BuildingOnly. Only BuildingLinksAndSite
        // selects links, taking every loaded one. Any other preset replaces the list with an empty
        // one, and the link list and scope are then rebuilt.
        draft = draft with
        {
            Preset = preset,
            IncludeSite = preset != SourcePreset.BuildingOnly,
            SelectedLinkInstancePaths = preset == SourcePreset.BuildingLinksAndSite
                ? host.Links.Where(l => l.IsLoaded).Select(l => l.InstancePath).ToList()
                : new List<string>()
        };
        BuildLinks();
        RefreshScope(false);
    };

    private Action Recolour(TextBlock label, Color? color) => () =>
    {
        if (color is Color c)
        {
            label.Foreground = B(c);
            return;
        }
        // With no colour, the local Foreground is cleared so the style or inherited colour applies
        // again.
        label.ClearValue(TextBlock.ForegroundProperty);
    };
}
