/*
 * Static helpers for a step-by-step preparation wizard. They pick the previous or next step from
 * the current step, the preparation mode and whether batch issues exist. They decide whether
 * cached analysis, exterior or detailed-geometry results must be rebuilt by comparing old and new
 * inputs, with any null input counting as a change. They also carry earlier scope decisions over
 * to a fresh candidate list and build a short text summary of the chosen sources. No state is kept
 * between calls, so each result depends only on the arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core
{
    public static class WorkflowNavigation
    {
        /// <summary>
        /// Backward moves mirror the forward branches. ExteriorReview and RemodelingRules both
        /// return to PreparationMode. ExportOptions goes back to BatchRepresentation only when
        /// hasBatchIssues is true, and PrintModel returns to AnalysisReport. SourceSelection has no
        /// arm, so asking for its previous step throws ArgumentOutOfRangeException.
        /// </summary>
        public static WorkflowStep GetPreviousStep(
            WorkflowStep current,
            PreparationMode mode,
            bool hasBatchIssues)
        {
            return current switch
            {
                WorkflowStep.Setup => WorkflowStep.SourceSelection,
                WorkflowStep.ScopeReview => WorkflowStep.Setup,
                WorkflowStep.AnalysisReport => WorkflowStep.ScopeReview,
                WorkflowStep.PreparationMode => WorkflowStep.AnalysisReport,
                WorkflowStep.ExteriorReview => WorkflowStep.PreparationMode,
                WorkflowStep.RemodelingRules => WorkflowStep.PreparationMode,
                WorkflowStep.BatchRepresentation => WorkflowStep.RemodelingRules,
                WorkflowStep.ExportOptions => hasBatchIssues
                    ? WorkflowStep.BatchRepresentation
                    : WorkflowStep.RemodelingRules,
                WorkflowStep.PrintModel => WorkflowStep.AnalysisReport,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(current),
                    current,
                    "No backward transition defined for this step."),
            };
        }

        public static WorkflowStep GetNextStep(
            WorkflowStep current,
            PreparationMode mode,
            bool hasBatchIssues)
        {
            // Forward moves branch in three places. From AnalysisReport, SolidMassing jumps
            // straight to PrintModel. From PreparationMode, ExteriorSolid leads to ExteriorReview
            // and any other mode to RemodelingRules. From RemodelingRules, batch issues insert
            // BatchRepresentation before ExportOptions. ExportOptions, PrintModel and
            // ExteriorReview have no arm here and throw.
            return current switch
            {
                WorkflowStep.SourceSelection => WorkflowStep.Setup,
                WorkflowStep.Setup => WorkflowStep.ScopeReview,
                WorkflowStep.ScopeReview => WorkflowStep.AnalysisReport,
                WorkflowStep.AnalysisReport => mode == PreparationMode.SolidMassing
                    ? WorkflowStep.PrintModel
                    : WorkflowStep.PreparationMode,
                WorkflowStep.PreparationMode => mode == PreparationMode.ExteriorSolid
                    ? WorkflowStep.ExteriorReview
                    : WorkflowStep.RemodelingRules,
                WorkflowStep.RemodelingRules => hasBatchIssues
                    ? WorkflowStep.BatchRepresentation
                    : WorkflowStep.ExportOptions,
                WorkflowStep.BatchRepresentation => WorkflowStep.ExportOptions,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(current),
                    current,
                    "No standard forward transition defined for this step."),
            };
        }

        /// <summary>
        /// Builds the result in the order of newCandidates. A candidate whose Key matches an
        /// existing decision is replaced by that existing decision, so an earlier choice survives a
        /// rescan. Existing decisions with no matching candidate are dropped.
        /// </summary>
        public static IReadOnlyList<ScopeDecision> RetainMatchingScope(
            IEnumerable<ScopeDecision> currentDecisions,
            IEnumerable<ScopeDecision> newCandidates)
        {
            // ToDictionary throws if two current decisions share a Key.
            Dictionary<string, ScopeDecision> currentByKey = currentDecisions
                .ToDictionary(d => d.Key);
            var result = new List<ScopeDecision>();
            foreach (ScopeDecision candidate in newCandidates)
            {
                // A Key repeated among the candidates adds the same stored decision once per
                // repeat.
                if (currentByKey.TryGetValue(candidate.Key, out ScopeDecision? existing))
                {
                    result.Add(existing);
                }
                else
                {
                    result.Add(candidate);
                }
            }
            return result;
        }

        public static bool AnalysisNeedsRecompute(
            PrintProfile currentProfile,
            PrintProfile newProfile,
            IEnumerable<string>? currentApprovedKeys,
            IEnumerable<string>? newApprovedKeys)
        {
            // A missing profile on either side forces a recompute.
            if (currentProfile == null || newProfile == null)
            {
                return true;
            }
            // Profiles are compared with the type's != operator.
            if (currentProfile != newProfile)
            {
                return true;
            }
            // A null key list on either side forces a recompute, even when both are null.
            if (currentApprovedKeys == null || newApprovedKeys == null)
            {
                return true;
            }
            // Comparing as sets ignores order and duplicates. For example, {"a","b","b"} and
            // {"b","a"} are equal, so no recompute is needed.
            var currentSet = currentApprovedKeys.ToHashSet();
            var newSet = newApprovedKeys.ToHashSet();
            return !currentSet.SetEquals(newSet);
        }

        public static bool AnalysisNeedsRecompute(
            PrintProfile currentProfile,
            PrintProfile newProfile,
            IEnumerable<long>? currentApprovedIds,
            IEnumerable<long>? newApprovedIds)
        {
            // Converts each id with ToString and reuses the string overload. A null sequence stays
            // null, so it still forces a recompute.
            return AnalysisNeedsRecompute(
                currentProfile,
                newProfile,
                currentApprovedIds?.Select(id => id.ToString()),
                newApprovedIds?.Select(id => id.ToString()));
        }

        /// <summary>
        /// Only the options and the profile are compared here; approved keys play no part in
        /// exterior results.
        /// </summary>
        public static bool ExteriorNeedsRecompute(
            ExteriorOptions currentOptions,
            ExteriorOptions newOptions,
            PrintProfile currentProfile,
            PrintProfile newProfile)
        {
            if (currentOptions == null || newOptions == null)
            {
                return true;
            }
            if (currentProfile == null || newProfile == null)
            {
                return true;
            }
            // Either the options or the profile differing is enough to require a rebuild.
            return currentOptions != newOptions || currentProfile != newProfile;
        }

        /// <summary>
        /// Same rules as AnalysisNeedsRecompute, with the remodeling rules added as a third input
        /// that must match.
        /// </summary>
        public static bool DetailedGeometryNeedsRecompute(
            RemodelingOptions currentRules,
            RemodelingOptions newRules,
            PrintProfile currentProfile,
            PrintProfile newProfile,
            IEnumerable<string>? currentApprovedKeys,
            IEnumerable<string>? newApprovedKeys)
        {
            if (currentRules == null || newRules == null)
            {
                return true;
            }
            if (currentProfile == null || newProfile == null)
            {
                return true;
            }
            if (currentRules != newRules || currentProfile != newProfile)
            {
                return true;
            }
            if (currentApprovedKeys == null || newApprovedKeys == null)
            {
                return true;
            }
            var currentSet = currentApprovedKeys.ToHashSet();
            var newSet = newApprovedKeys.ToHashSet();
            return !currentSet.SetEquals(newSet);
        }

        public static bool DetailedGeometryNeedsRecompute(
            RemodelingOptions currentRules,
            RemodelingOptions newRules,
            PrintProfile currentProfile,
            PrintProfile newProfile,
            IEnumerable<long>? currentApprovedIds,
            IEnumerable<long>? newApprovedIds)
        {
            // Ids become strings here so the comparison logic lives only in the string overload.
            return DetailedGeometryNeedsRecompute(
                currentRules,
                newRules,
                currentProfile,
                newProfile,
                currentApprovedIds?.Select(id => id.ToString()),
                newApprovedIds?.Select(id => id.ToString()));
        }

        /// <summary>
        /// Determines whether the source scope draft changed in a way that
        /// requires re-running analysis.
        /// </summary>
        public static bool SourceScopeNeedsRecompute(
            SourceScopeDraft current,
            SourceScopeDraft next)
        {
            if (current == null || next == null)
            {
                return true;
            }

            if (current.Preset != next.Preset)
            {
                return true;
            }

            if (current.IncludeBuilding != next.IncludeBuilding)
            {
                return true;
            }

            if (current.IncludeSite != next.IncludeSite)
            {
                return true;
            }

            if (current.ExtentMode != next.ExtentMode)
            {
                return true;
            }

            if (current.TerrainBaseApproved != next.TerrainBaseApproved)
            {
                return true;
            }

            // The thickness is compared within 0.0001 so floating-point noise is not treated as an
            // edit. For example, 2.00005 and 2.0 differ by 0.00005, which counts as unchanged.
            if (Math.Abs(current.TerrainBaseThicknessMm - next.TerrainBaseThicknessMm) > 0.0001)
            {
                return true;
            }

            // A null link list is treated as empty, so null and an empty list compare equal. Link
            // order and duplicates are ignored.
            var currentLinkSet = (current.SelectedLinkInstancePaths ?? Array.Empty<string>()).ToHashSet();
            var nextLinkSet = (next.SelectedLinkInstancePaths ?? Array.Empty<string>()).ToHashSet();

            return !currentLinkSet.SetEquals(nextLinkSet);
        }

        /// <summary>
        /// A null draft reads as the default "Building only".
        /// </summary>
        public static string FormatSourceSummary(SourceScopeDraft? draft)
        {
            if (draft == null)
            {
                return "Building only";
            }

            // A matching preset decides the text before the include flags are checked.
            // BuildingAndSite returns "Building + site" even when links are selected.
            if (draft.Preset == SourcePreset.BuildingAndSite)
            {
                return "Building + site";
            }
            if (draft.Preset == SourcePreset.BuildingLinksAndSite)
            {
                return "Building + links + site";
            }

            // Presets not named above fall through to the include flags. A null link list counts
            // as zero links.
            if (draft.IncludeBuilding && draft.IncludeSite)
            {
                return (draft.SelectedLinkInstancePaths?.Count ?? 0) > 0
                    ? "Building + links + site"
                    : "Building + site";
            }
            if (draft.IncludeBuilding)
            {
                return (draft.SelectedLinkInstancePaths?.Count ?? 0) > 0
                    ? "Building + links"
                    : "Building only";
            }
            // When only the site is included, selected links are not mentioned.
            if (draft.IncludeSite)
            {
                return "Site only";
            }
            // Reached when neither building nor site is included.
            return "Custom sources";
        }
    }
}
