/*
 * Pure sizing rules for scaled prints: a minimum modelled thickness, whether a mullion survives,
 * and where to cut an axis into segments no longer than a capacity. Each method rejects invalid
 * input with ArgumentException.
 */
namespace SolraZo.Core;
public static class PrintRules{
 public static double TargetModelThickness(double existingMm,PrintProfile profile){
  // Validates the profile first.
  profile.Validate();if(!double.IsFinite(existingMm)||existingMm<=0)throw new ArgumentException("Existing thickness must be positive.");
  var printed=profile.MinWall*profile.Scale;if(!double.IsFinite(printed))throw new ArgumentException("Scale creates an unsupported thickness.");
  return Math.Max(existingMm,printed);
 }
 public static bool KeepMullion(double widthMm,double depthMm,PrintProfile profile){
  profile.Validate();if(!double.IsFinite(widthMm)||!double.IsFinite(depthMm)||widthMm<=0||depthMm<=0)throw new ArgumentException("Mullion section is invalid.");
  // Example: Scale 100, MinWall 1, a 80 × 120 mm section gives 80 / 100 = 0.8 < 1, so false.
  return Math.Min(widthMm,depthMm)/profile.Scale>=profile.MinWall;
 }
 public static double[] AxisCuts(double min,double max,double capacity,IReadOnlyList<double> candidates){
  // Example: min 0, max 1000, capacity 400 gives count 3, i.e. cuts at 0, two interior points,
  // 1000.
  int count=(int)Math.Ceiling((max-min)/capacity);if(count is<1 or >256)throw new ArgumentException("Unsupported split count.");
  var cuts=new List<double>{min};var sorted=(candidates??Array.Empty<double>()).Where(double.IsFinite).Where(v=>v>min&&v<max).Order().Distinct().ToArray();
  for(int i=1;i<count;i++){
   // low leaves enough room for the remaining segments and high keeps this segment within
   // capacity; for that example i = 1 gives low 200, high 400, target ≈ 333.3, and the nearest
   // candidate in range wins, else the target is clamped.
   double low=Math.Max(cuts[^1]+1e-7,max-(count-i)*capacity),high=Math.Min(cuts[^1]+capacity,max-1e-7),target=min+(max-min)*i/count;
   cuts.Add(sorted.Where(v=>v>=low&&v<=high).OrderBy(v=>Math.Abs(v-target)).ThenBy(v=>v).Cast<double?>().FirstOrDefault()??Math.Clamp(target,low,high));
  }
  cuts.Add(max);return cuts.ToArray();
 }
}
