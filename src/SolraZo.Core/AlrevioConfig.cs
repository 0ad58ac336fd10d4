using System;

namespace SolraZo.Core;

/// <summary>
/// An empty SOLRAZO_ALREVIO_URL gives an empty Url and disables it; "off" matches case-sensitively
/// after slashes are trimmed. MaxFileBytes is 99,614,720 bytes.
/// </summary>
public static class AlrevioConfig
{
    /// <summary>
    /// The default cloud analysis server.
    /// </summary>
    public const string DefaultUrl = "https://analysis.example";

    /// <summary>
    /// Max upload size: 95 MiB. Client-side ceiling.
    /// </summary>
    public const long MaxFileBytes = 95L * 1024 * 1024;

    /// <summary>
    /// The endpoint: SOLRAZO_ALREVIO_URL if set, otherwise the default, without a trailing slash.
    /// </summary>
    public static string Url => (Environment.GetEnvironmentVariable("SOLRAZO_ALREVIO_URL") ?? DefaultUrl).TrimEnd('/');

    /// <summary>
    /// Whether ALREVIO is usable at all: an endpoint is set, it is not "off",
    /// and a stored connection exists.
    /// </summary>
    public static bool Enabled => Url.Length > 0 && Url != "off" && AlrevioConnection.Load() != null;
}
