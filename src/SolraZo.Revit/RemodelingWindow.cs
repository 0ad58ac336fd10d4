/*
 * Builds a WPF dialog in code that shows the current remodeling options and lets the user change
 * the window treatment and five flags, then reports the choice through Options and Outcome. The
 * combo index is cast straight to and from WindowTreatment. Printing stores new Options with
 * Continue and a true DialogResult. Saving stores them with Back and a false one. Revert sets only
 * Outcome, leaving Options as passed in.
 */
using System.Windows; using System.Windows.Controls; using SolraZo.Core;
namespace SolraZo.Revit;
/// <summary>
/// Outcome starts as Continue, so closing the window by its frame leaves Continue with the incoming
/// options and no DialogResult.
/// </summary>
public sealed class RemodelingWindow:Window{public RemodelingOptions Options{get;private set;}public NavigationOutcome Outcome{get;private set;}=NavigationOutcome.Continue;
 /// <summary>
 /// Options starts as the incoming value, so any exit that does not rebuild it returns the options
 /// unchanged.
 /// </summary>
 public RemodelingWindow(RemodelingOptions current,PrintProfile profile){Options=current;Title="SolraZo · Remodeling";Width=560;Height=600;WindowStartupLocation=WindowStartupLocation.CenterScreen;
 var panel=new StackPanel{Margin=new Thickness(18)};panel.Children.Add(new TextBlock{Text="Remodeling",FontSize=22,FontWeight=FontWeights.Bold});panel.Children.Add(new TextBlock{Text="Declare semantic replacements of original BIM details. These are not visual approximations.",Margin=new Thickness(0,4,0,14)});
 // Selecting by (int)current.Windows only works if WindowTreatmentCatalog.Values lists labels in
 // enum order from zero; with value 2 the third label is selected, and the same index is cast back
 // when saving.
 var combo=new ComboBox(); foreach(var v in WindowTreatmentCatalog.Values)combo.Items.Add(WindowTreatmentCatalog.ToLabel(v));combo.SelectedIndex=(int)current.Windows;panel.Children.Add(combo);
 var explanation=new TextBlock{Margin=new Thickness(0,8,0,12)};panel.Children.Add(explanation);
 // Indexes 0 and 1 have fixed texts; every other index, including -1 when nothing is selected,
 // shows the replacement text. This is the only place the profile is used, to show its MinWall.
 void UpdateText(){explanation.Text=combo.SelectedIndex switch{0=>"Requests the family's coarse representation. Detail reduction depends on its authoring. If unavailable, SolraZo retains fine geometry and reports it.",1=>"Retains original detail. Small features may remain fragile and joins may require fallback.",_=>$"Replaces each supported upright window with an OPEN rectangular frame. Bar width and depth: {profile.MinWall:g} mm at print scale. Removes glazing, mullions, handles, sills and decoration. Width/height use family parameters; placement uses the bounds center and can be approximate. Arched/asymmetric windows change shape. Verify the host opening. Unsupported windows require review; openings will never be filled silently."};}
 // UpdateText is also called once directly so the explanation matches the initial selection before
 // any change event fires.
 combo.SelectionChanged+=(_,_)=>UpdateText();UpdateText();
 // The labels do not follow the option names: doors maps to CoarseDoors and fallback maps to
 // KeepFailedJoins.
 var doors=new CheckBox{Content="Doors: original geometry + host opening",IsChecked=current.CoarseDoors,Margin=new Thickness(0,4,0,0)};var fallback=new CheckBox{Content="Exporter fallback: split a fragile feature only when original export fails",IsChecked=current.KeepFailedJoins};panel.Children.Add(doors);panel.Children.Add(fallback);
 // The walls box maps to ThickenExteriorWalls.
 var walls=new CheckBox{Content="Coarsen user-declared simple wall types",IsChecked=current.ThickenExteriorWalls,ToolTip="Does not modify the model. Uses authored wall geometry only."};
 // The floors box maps to ThickenFloors.
 var floors=new CheckBox{Content="Coarsen user-declared simple floor/ceiling types with ≤ 4 boundary points (see note)",IsChecked=current.ThickenFloors,ToolTip="Underside soffits, gables and multi-point layouts are always kept as authored."};
 // The mullions box maps to FilterMullions.
 var mullions=new CheckBox{Content="Detail-reduce supported glazing mullions when their authored section is too small for printing (see note)",IsChecked=current.FilterMullions,ToolTip="These profiles are scaled up before the glazing instance is bridged to the frame host and are restored afterwards."};
 panel.Children.Add(walls);
 panel.Children.Add(floors);
 panel.Children.Add(mullions);
 var note=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.DimGray,Margin=new Thickness(0,4,0,0)};
 note.Text="Note: simple slabs/ceilings (at most 4 boundary points with rectangular bounds) are reduced by subtracting the opposite end; exact footprints — including undercuts — are reduced only when the exact exterior contains the profile's opening. If the thinnest dimension is already within the professional tolerance it is reported as OK and left untouched. Curtain walls are never coarsened. For glazing, SolraZo thickens only the profile actually used instance by instance and restores it afterwards; components whose multicategory link cannot be established are kept as authored and reported, and structural-framing profile sections (stanchion_194x190_steel, hollow frame profiles, miter stiles) are used unchanged. A sealed insulating-glass (IGU) sandwich holds no air between printed panes; such a unit is reported for review, not inflated. A compound profile that holds panes captured inside its mullion/muntin section is reported as 'glazing beads unreadable' — its bars cannot be thickened without capturing the panes. Two or more profiles overlapping in the same place are treated the same way: thickening either one would either replace the pane entirely or print through it, so both are reported.";
 panel.Children.Add(note);
 var remodelAndPrint=new Button{Content="Remold and print",Height=40,Margin=new Thickness(0,16,0,0),Background=System.Windows.Media.Brushes.Goldenrod};
  // Arguments follow the record's order: treatment, doors, fallback, walls, floors, mullions.
  // IsChecked is nullable, and == true turns an unset state into false.
  remodelAndPrint.Click+=(_,_)=>{ Options=new((WindowTreatment)combo.SelectedIndex,doors.IsChecked==true,fallback.IsChecked==true,walls.IsChecked==true,floors.IsChecked==true,mullions.IsChecked==true); Outcome=NavigationOutcome.Continue;DialogResult=true;Close(); };
 panel.Children.Add(remodelAndPrint);
 // Revert leaves DialogResult unset and keeps Options as passed in, so Outcome is the only signal
 // of this choice.
 var revert=new Button{Content="Revert to unmodified geometry",Height=32,Margin=new Thickness(0,8,0,0),ToolTip="Remove any prior replacement; document remains unchanged otherwise."};revert.Click+=(_,_)=>{Outcome=NavigationOutcome.Revert;Close();};panel.Children.Add(revert);
 var apply=new Button{Content="Save and return (you still choose the print window and scale)",Height=38,Margin=new Thickness(0,8,0,0),Background=System.Windows.Media.Brushes.LightGreen};
 // Saving stores the chosen options but returns a false dialog result with Back, so the caller
 // can tell it apart from printing.
 apply.Click+=(_,_)=>{ Options=new((WindowTreatment)combo.SelectedIndex,doors.IsChecked==true,fallback.IsChecked==true,walls.IsChecked==true,floors.IsChecked==true,mullions.IsChecked==true); Outcome=NavigationOutcome.Back;DialogResult=false;Close(); };panel.Children.Add(apply);
 // The ScrollViewer keeps the long note and the lower buttons reachable within the fixed 600-pixel
 // height.
 Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 }}
