/*
 * Two enums that System.Text.Json writes and reads as member names, not numbers, so renaming a
 * member changes their JSON.
 */
using System.Text.Json.Serialization;
namespace SolraZo.Core;

[JsonConverter(typeof(JsonStringEnumConverter<RepresentationReason>))]
public enum RepresentationReason { UndersizedOpening, UnsupportedShape, AmbiguousMaterials }

[JsonConverter(typeof(JsonStringEnumConverter<RepresentationAction>))]
public enum RepresentationAction { ChooseAction, RetainOriginals, Exclude, ReviewApproximateReplacements }
