/*
 * Immutable record of a state and a message, where plan and active machine default to null.
 */
using System.Text.Json;

namespace SolraZo.Core;

public sealed record LeaseResult(string State, string Message, string? Plan = null, string? ActiveMachine = null);
