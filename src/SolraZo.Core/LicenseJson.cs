namespace SolraZo.Core;

/// <summary>
/// Reflection-free JSON context for <see cref="LicensePayload"/>.
/// </summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(LicensePayload))]
internal partial class LicenseJson : System.Text.Json.Serialization.JsonSerializerContext;
