/*
 * Builds a review window for an AnalysisReport: a header with three metric cards, a build-volume
 * verdict from Analyzer.Fits, an expandable context note, a footer of buttons and a collapsed grid
 * of findings. The window only formats values already in the report. After it closes, callers read
 * Outcome, ExportRequested and SelectedIds. Back, Build and Cancel each set Outcome and close the
 * window. Copy fills SelectedIds from the selected rows, and Save writes the report as JSON
 * without closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SolraZo.Core;
namespace SolraZo.Revit;
public class ReportWindow : Window
{
    /// <summary>
    /// Filled only by the copy button and replaced on each copy, so it holds the IDs from the last
    /// copy or stays empty.
    /// </summary>
    public List<long> SelectedIds { get; } = [];
    /// <summary>
    /// Closing by the title bar leaves this at Cancel, so only Back and Build change the
    /// caller's path.
    /// </summary>
    public NavigationOutcome Outcome { get; private set; } = NavigationOutcome.Cancel;
    /// <summary>
    /// Set only together with Outcome Continue by the build button.
    /// </summary>
    public bool ExportRequested { get; private set; }
    /// <summary>
    /// The context string is shown in the expandable panel and written unchanged into the saved
    /// JSON.
    /// </summary>
    public ReportWindow(AnalysisReport report, string context)
    {
        Layout.Style(this, "SolraZo | Print preparation report", 1000, 700);
        // Root children go in this order: header at the top, footer at the bottom, then the
        // details ScrollViewer. The DockPanel fills its remaining space with its last child, so
        // the details area must stay the last child added.
        DockPanel root = new() { Margin = new(26) }; Content = root;
        StackPanel header = new(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        TextBlock eyebrow = Layout.Text("SolraZo / MODEL REVIEW", 11); eyebrow.Foreground = Layout.Accent; eyebrow.FontWeight = FontWeights.Bold; header.Children.Add(eyebrow);
        TextBlock title = Layout.Text("Your model, at print scale.", 28); title.FontWeight = FontWeights.SemiBold; header.Children.Add(title);
        Grid metrics = new() { Margin = new(0,4,0,0) }; for (var i=0;i<3;i++) metrics.ColumnDefinitions.Add(new()); header.Children.Add(metrics);
        // The last of the three columns gets no right margin, so the 12-unit gap appears only
        // between cards.
        void Metric(int col,string label,string value,string note){ StackPanel s=new(); s.Children.Add(Layout.Text(label,11)); TextBlock v=Layout.Text(value,22); v.FontWeight=FontWeights.SemiBold; v.Foreground=Layout.Accent; s.Children.Add(v); s.Children.Add(Layout.Text(note,12)); Border b=Layout.Card(s); b.Margin=new(0,0,col==2?0:12,16); Grid.SetColumn(b,col); metrics.Children.Add(b); }
        Metric(0,"PRINT DIMENSIONS",$"{report.PrintX:F1} x {report.PrintY:F1} x {report.PrintZ:F1}","Millimeters   assembled model");
        Metric(1,"MODEL SCALE",$"1 : {report.Profile.Scale:g}",$"{report.ElementCount:N0} architectural elements");
        Metric(2,"PRINTER",report.Profile.Printer,$"{report.Profile.Nozzle:g} mm nozzle   {report.Profile.MinWall:g} mm wall target");
        bool fits=Analyzer.Fits(report.PrintX,report.PrintY,report.PrintZ,report.Profile);
        TextBlock fitNote=Layout.Text(fits?"BUILD VOLUME    Fits in an axis-aligned orientation. Review details below.":"BUILD VOLUME    Exceeds the configured bed. Review scale, orientation or splitting.",13); fitNote.Foreground=fits?Layout.Accent:new SolidColorBrush(Color.FromRgb(142,84,20)); header.Children.Add(fitNote);
        StackPanel contextPanel=new();
        contextPanel.Children.Add(Layout.Text(context,12));
        // ModelBoundsMm is in millimetres and is divided by 1000 to show metres, so 24500 mm shows
        // as 24.50; bed sizes stay in millimetres.
        contextPanel.Children.Add(Layout.Text($"Original size: {report.ModelBoundsMm.X/1000:F2} x {report.ModelBoundsMm.Y/1000:F2} x {report.ModelBoundsMm.Z/1000:F2} m. Configured volume: {report.Profile.BedX:g} x {report.Profile.BedY:g} x {report.Profile.BedZ:g} mm.",12));
        contextPanel.Children.Add(Layout.Text("Preflight checks whole-element bounds and nominal wall/floor thickness. Review local details, supports and joints before printing. Source geometry stays unchanged.",12));
        header.Children.Add(new Expander{Header="Analysis context & limits",Content=contextPanel,Margin=new(0,0,0,16)});
        // Created before the buttons because the copy handler reads grid.SelectedItems; its
        // columns are added and it is placed in the details panel further down.
        DataGrid grid=new(){ItemsSource=report.Findings,IsReadOnly=true,AutoGenerateColumns=false,SelectionMode=DataGridSelectionMode.Extended,SelectionUnit=DataGridSelectionUnit.FullRow,CanUserAddRows=false,Margin=new(0,0,0,12),MaxHeight=320};
        DockPanel footer=new(){LastChildFill=false}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
        footer.Children.Add(Layout.Text("Next, SolraZo builds a solid print model: enclosed interiors are filled so thin walls do not have to stand alone, and free-standing parts thinner than your wall target are thickened. You review the result before anything is saved.",12));
        StackPanel actions=new(){Orientation=Orientation.Horizontal};
        DockPanel buttonRow=new(){Margin=new(0,8,0,0)}; footer.Children.Add(buttonRow);
        Button back=Layout.BackButton("← Back"); DockPanel.SetDock(back,Dock.Left); buttonRow.Children.Add(back);
        back.Click+=(_,_)=>{Outcome=NavigationOutcome.Back;DialogResult=false;Close();};
        DockPanel.SetDock(actions,Dock.Right); buttonRow.Children.Add(actions);
        // Duplicate IDs are collapsed, so rows for elements 101, 101 and 205 copy as "101, 205"
        // and report 2 IDs. With no rows selected, nothing is written to the clipboard.
        Button copy=Layout.Button("Copy selected IDs"); copy.Click+=(_,_)=>{SelectedIds.Clear();SelectedIds.AddRange(grid.SelectedItems.Cast<Finding>().Select(f=>f.ElementId).Distinct());if(SelectedIds.Count==0){MessageBox.Show(this,"Select at least one report row first.","SolraZo");return;}Clipboard.SetText(string.Join(", ",SelectedIds));MessageBox.Show(this,$"Copied {SelectedIds.Count} element ID(s) to clipboard.","SolraZo");}; actions.Children.Add(copy);
        // Cancelling the file dialog writes nothing. The indented JSON wraps the report with
        // schemaVersion 1, the UTC save time, the context and a fixed disclaimer. Any exception
        // from serialising or writing is shown as a message.
        Button save=Layout.Button("Save report."); save.Click+=(_,_)=>{Microsoft.Win32.SaveFileDialog f=new(){Filter="JSON report (*.json)|*.json",FileName="SolraZo-print-report.json"};if(f.ShowDialog(this)!=true)return;try{File.WriteAllText(f.FileName,System.Text.Json.JsonSerializer.Serialize(new{schemaVersion=1,generatedUtc=DateTime.UtcNow,context,disclaimer="Preflight only; not a printability certification. Whole-element bounding boxes and nominal thickness only.",report},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));MessageBox.Show(this,"Report saved.","SolraZo");}catch(Exception e){MessageBox.Show(this,e.Message,"Could not save report");}}; actions.Children.Add(save);
        // IsDefault lets Enter trigger this button, and it is the only place that sets
        // ExportRequested.
        Button build=Layout.Button("Build print model →"); build.Name="BuildButton"; build.IsDefault=true; build.Background=Layout.Accent;build.Foreground=Brushes.White;build.BorderBrush=Layout.Accent; build.Click+=(_,_)=>{ExportRequested=true;Outcome=NavigationOutcome.Continue;Close();}; actions.Children.Add(build);
        Button cancel=Layout.Button("Cancel");cancel.IsCancel=true;cancel.Click+=(_,_)=>{Outcome=NavigationOutcome.Cancel;Close();}; actions.Children.Add(cancel);
        // Detail is a star column that takes the remaining width, with a minimum of 220. The other
        // columns keep fixed widths, with a minimum of 60. Each column binds to the Finding
        // property named in its tuple.
        foreach((var h,var b,var w) in new[]{("ID","ElementId",90.0),("Element","Element",180.0),("Category","Category",110.0),("Check","Check",160.0),("Detail","Detail",550.0)}) grid.Columns.Add(new DataGridTextColumn{Header=h,Binding=new Binding(b),Width=b=="Detail"?new DataGridLength(1,DataGridLengthUnitType.Star):new DataGridLength(w),MinWidth=b=="Detail"?220:60,ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap),new Setter(FrameworkElement.MarginProperty,new Thickness(5))}}});
        // Summarised for reference only: the prepared-model step will thicken thin regions itself.
        var byCheck=string.Join(" · ",report.Findings.GroupBy(f=>f.Check).OrderByDescending(g=>g.Count()).Select(g=>$"{g.Count()} {g.Key.ToLowerInvariant()}"));
        StackPanel body=new();
        // Findings are grouped by Check, most frequent first and lowercased, so three "Thin wall"
        // and one "Small gap" read "3 thin wall · 1 small gap".
        body.Children.Add(Layout.Text(report.Findings.Count==0?"No preflight items.":"Nominal checks from element sizes: "+byCheck+". These are for reference; the print model step handles thin walls and floors automatically.",12));
        body.Children.Add(grid);
        root.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=new Expander{Header=$"Preflight details ({report.Findings.Count} items)",Content=body,IsExpanded=false}});
    }
}
