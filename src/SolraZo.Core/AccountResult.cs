/*
 * Immutable positional record that pairs a success flag with a message string.
 */
using System.Text.Json;

namespace SolraZo.Core;
public sealed record AccountResult(bool Ok, string Message);
