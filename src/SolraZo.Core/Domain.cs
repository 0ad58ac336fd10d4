namespace SolraZo.Core;
public enum SourcePreset { BuildingOnly, BuildingAndSite, BuildingLinksAndSite, Custom }
public enum PreparationMode { ExteriorSolid, DetailedArchitecture, SolidMassing }
public enum PresentationFace { Unspecified, PositiveY, NegativeY, PositiveX, NegativeX }
public enum WindowTreatment { Coarse, Original, RectangularFrame }
public enum PrintabilityStatus { TooThin, Marginal, PrintsWell }
public enum MassingNoteKind { Blocking, Decision, Info }
public enum ScopeChoice { Review, Include, Exclude }
public enum NavigationOutcome { None, Continue, Back, Cancel, ReturnToScope, Completed, Revert }
/// <summary>
/// Steps of the preparation workflow, in the order they are listed.
/// </summary>
public enum WorkflowStep { SourceSelection, Setup, ScopeReview, AnalysisReport, PreparationMode, ExteriorReview, RemodelingRules, BatchRepresentation, ExportOptions, PrintModel, Completed }
public enum ThinPartPolicy { Thicken, Keep }
public enum LicenseState { Licensed, Trial, TrialExpired, Expired, Invalid, WrongMachine, SignedOut }
/// <summary>
/// Whole-model output is one STL; the other mode is a zip of separate parts.
/// </summary>
public enum ExportMode { WholeModelStl, SplitPartsZip }
public enum GeometryExtentMode { Active3DView, CurrentSelection, SectionBox }
/// <summary>What a captured mesh stands for, where the engine treats it apart.</summary>
public enum MeshRole { Other }
/// <summary>How railings print; the studio's railings box lists them in this order.</summary>
public enum RailingStyle { Auto, Omit, AsModelled }
/// <summary>What the licence function answered for this machine.</summary>
public enum LeaseOutcome { SignedOut, Active, Trial, Held, NetworkFault }
