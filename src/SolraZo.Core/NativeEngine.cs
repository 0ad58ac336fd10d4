using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SolraZo.Core;

/// <summary>
/// The one boundary between the C# add-in and SolraZo.Engine.dll. It crosses
/// flat bytes, one progress callback and one cancellation flag. Revit-free.
/// </summary>
internal static class NativeEngine
{
    // Builds share one progress slot, so they run one at a time.
    static readonly object gate = new object();

    /// <summary>
    /// These calling conventions must match the engine's exports, because a mismatch corrupts the
    /// stack.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate int BuildFn(byte* request, long length, nint progress, int* cancel, byte** output,
                                 long* outputLength);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate int LicenseFn(int op, byte* argument, int length, byte** output, long* outputLength);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate void ProgressFn(byte* message, int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate void FreeFn(byte* output);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint LoadLibraryW(string path);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    static extern nint GetProcAddress(nint module, string name);

    static Action<string>? currentProgress;
    /// <summary>
    /// This is kept in a static field so the function pointer handed to the engine stays valid for
    /// every build.
    /// </summary>
    static readonly unsafe ProgressFn progressCallback = Progress;
    static readonly nint progressPointer = Marshal.GetFunctionPointerForDelegate(progressCallback);

    // The native module is loaded once and its exports looked up by explicit name.
    static readonly BuildFn build = null!;
    static readonly LicenseFn license = null!;
    static readonly FreeFn free = null!;
    /// <summary>
    /// Why the engine did not load, thrown by every call: thrown from the type initializer it would
    /// reach callers as a TypeInitializationException, without the engine's own message.
    /// </summary>
    static readonly Exception? missing;

    static unsafe NativeEngine()
    {
        try
        {
            var folder = Path.GetDirectoryName(typeof(NativeEngine).Assembly.Location)!;
            var path = Path.Combine(folder, "SolraZo.Engine.dll");
            if (!File.Exists(path))
                throw new DllNotFoundException("SolraZo.Engine.dll is missing from the SolraZo installation. Reinstall SolraZo.");
            var module = LoadLibraryW(path);
            if (module == 0)
                throw new DllNotFoundException(
                    $"SolraZo.Engine.dll could not be loaded (Windows error {Marshal.GetLastWin32Error()}). Reinstall SolraZo.");
            build = Export<BuildFn>(module, "solrazo_build");
            license = Export<LicenseFn>(module, "solrazo_license");
            free = Export<FreeFn>(module, "solrazo_free");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { missing = ex; }
    }

    static T Export<T>(nint handle, string name) where T : Delegate
    {
        var entry = GetProcAddress(handle, name);
        if (entry == 0)
            throw new EntryPointNotFoundException("SolraZo.Engine.dll has no " + name + ". Reinstall SolraZo.");
        return Marshal.GetDelegateForFunctionPointer<T>(entry);
    }

    unsafe static void Progress(byte* message, int length)
    {
        try { currentProgress?.Invoke(Encoding.UTF8.GetString(message, length)); }
        catch (Exception) { } // a host callback must never unwind through foreign frames
    }

    public static unsafe (int Status, byte[] Payload) Build(
        byte[] request, Action<string>? progress, CancellationToken cancel)
    {
        if (missing != null) throw missing;
        lock (gate)
        {
            currentProgress = progress;
            // The flag lives in unmanaged memory so the engine can poll it while the collector
            // moves managed objects.
            var flag = (int*)Marshal.AllocHGlobal(sizeof(int));
            *flag = 0;
            var registration = cancel.Register(() => *flag = 1);
            try
            {
                int status;
                byte* output = null;
                long length = 0;
                fixed (byte* bytes = request)
                {
                    status = build(
                        bytes, request.Length, progressPointer, flag, &output, &length);
                }
                return (status, Take(output, length));
            }
            finally
            {
                // Disposing the registration first waits out a running cancel callback, so the
                // callback never writes to freed memory.
                registration.Dispose();
                Marshal.FreeHGlobal((nint)flag);
                // Drop the caller's callback so it is not held after the build.
                currentProgress = null;
                GC.KeepAlive(progressCallback); // the managed delegate must outlive the native call
            }
        }
    }

    /// <summary>
    /// Arguments cross as UTF-8 bytes with an explicit length, not as a terminated string.
    /// </summary>
    public static unsafe byte[] License(int op, string argument)
    {
        if (missing != null) throw missing;
        var bytes = Encoding.UTF8.GetBytes(argument);
        byte* output = null;
        long length = 0;
        int status;
        fixed (byte* value = bytes)
        {
            status = license(op, value, bytes.Length, &output, &length);
        }
        var payload = Take(output, length);
        // Any non-zero status is a failure, and its payload, if present, carries the error
        // message.
        if (status != 0)
            throw new InvalidOperationException(payload.Length == 0
                ? "Licence check failed." : MassingWire.ReadError(payload).Message);
        return payload;
    }

    /// <summary>
    /// The engine hands back bytes it allocated. Copy them out and release them on the engine's own heap
    /// before any managed code sees them, so the two heaps are never mixed.
    /// </summary>
    unsafe static byte[] Take(byte* output, long length)
    {
        // A null buffer means there is no payload, and nothing is released.
        if (output == null) return Array.Empty<byte>();
        // Lengths above int.MaxValue throw OverflowException.
        var payload = new byte[checked((int)length)];
        Marshal.Copy((nint)output, payload, 0, payload.Length);
        // Release only after copying, because the engine owns this memory.
        free(output);
        return payload;
    }
}
