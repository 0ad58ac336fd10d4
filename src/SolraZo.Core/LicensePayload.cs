using System;
using System.Text.Json.Serialization;

namespace SolraZo.Core;

/// <summary>
/// The details of a licence: product, holder, plan, seats, machine and
/// validity. The free-use counters are left out of JSON when they are unset.
/// </summary>
public sealed record LicensePayload(
    string Product,
    string Id,
    string Licensee,
    string Email,
    string Plan,
    int Seats,
    string Machine,
    DateTime Issued,
    DateTime? Expires,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FreeUsed = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FreeLimit = null);
