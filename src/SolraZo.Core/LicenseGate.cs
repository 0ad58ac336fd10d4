namespace SolraZo.Core;

/// <summary>
/// Local licence state. Every answer is one bounded buffer that
/// <c>solrazo_license</c> allocates and the engine releases.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Operation codes 0 to 4 pick the licence action, and only activation passes an argument.
    /// </summary>
    public static LicenseStatus Status() => MassingWire.ReadStatus(NativeEngine.License(0, ""));
    public static LicenseStatus Activate(string key) => MassingWire.ReadStatus(NativeEngine.License(1, key));
    public static void Deactivate() => NativeEngine.License(2, "");
    /// <summary>
    /// The machine id comes back as plain UTF-8 text, not as a status record.
    /// </summary>
    public static string MachineId() =>
        System.Text.Encoding.UTF8.GetString(NativeEngine.License(3, ""));

    /// <summary>Claim the one export the Free plan includes.</summary>
    public static LicenseStatus ConsumeFreeExport() =>
        MassingWire.ReadStatus(NativeEngine.License(4, ""));
}
