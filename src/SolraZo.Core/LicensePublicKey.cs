/*
 * Holds two base64 key strings as constants, reachable only from code inside this assembly.
 */
namespace SolraZo.Core;
internal static class LicensePublicKey
{
    public const string Spki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXXWk2l8yCKngHq5JwNVrtVFHGpfHa1lrKl422Qt0huBwMDBZVR+jeoWXYcr6nTNqWWK+rnwvIVfL4MXOSENYRw==";
    public const string Issuer = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWYXHPptDPAYUAUsJpM6uhmKGJ0+FpJdO3q+GBx+jPXY3J2Ns0o+mMZOr2SZ9U5ncDqjZaYuoe2XXtvt+ze2g9Q==";
}
