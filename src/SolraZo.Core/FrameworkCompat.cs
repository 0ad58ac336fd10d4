using System.Runtime.InteropServices;

namespace SolraZo.Core;

/// <summary>
/// The few framework calls whose shape differs between .NET Framework and .NET, in one place so the
/// rest of the code reads the same on both.
/// </summary>
internal static class FrameworkCompat
{
    public static bool IsFinite(double value) => double.IsFinite(value);

    public static string[] Split(string text, char separator, StringSplitOptions options) =>
        text.Split(separator, options);

    public static IOrderedEnumerable<T> Order<T>(IEnumerable<T> source) => source.OrderBy(v => v);

    public static IEnumerable<(T, U)> Zip<T, U>(IEnumerable<T> first, IEnumerable<U> second) => first.Zip(second);

    public static V GetValueOrDefault<K, V>(IReadOnlyDictionary<K, V> map, K key) where V : struct =>
        map.TryGetValue(key, out var value) ? value : default;

    public static void Write(BinaryWriter writer, ReadOnlySpan<byte> bytes) => writer.Write(bytes);

    /// <summary>Fills the whole span, or throws at the end of the stream.</summary>
    public static void Read(BinaryReader reader, Span<byte> bytes) => reader.BaseStream.ReadExactly(bytes);

    public static void Move(string source, string destination, bool overwrite) =>
        File.Move(source, destination, overwrite);
}
