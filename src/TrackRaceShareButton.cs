using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Counts share-button presses reported through a GameInput callback. If the library or interface
/// is unavailable, the instance stays inert and Pressed returns false.
/// </summary>
internal sealed class TrackRaceShareButton : IDisposable {
    private static readonly Guid GameInputV2 =
        new Guid("BBAA66D2-837A-40F7-A303-917D500955F4");
    private int presses;
    private const uint Share = 0x00000002;
    private IntPtr gameInput;
    private ulong registration;
    /// <summary>
    /// The delegate is held in a field so it stays alive while native code holds its function
    /// pointer.
    /// </summary>
    private ButtonCallback callback;

    [DllImport("GameInput.dll", ExactSpelling = true)]
    private static extern int GameInputCreate(out IntPtr input);

    internal TrackRaceShareButton() {
        var first = IntPtr.Zero;
        try {
            if (GameInputCreate(out first) < 0 || first == IntPtr.Zero) return;
            var version = GameInputV2;
            // QueryInterface takes its own reference, so the first interface is released in
            // finally either way.
            if (Marshal.QueryInterface(first, ref version, out gameInput) < 0) return;
            callback = OnButton;
            // Vtable slot 9 registers the callback. On failure, Dispose releases the queried
            // interface.
            if (Method<RegisterButton>(9)(gameInput, IntPtr.Zero, Share, IntPtr.Zero,
                    callback, out registration) < 0) Dispose();
        } catch (DllNotFoundException) {
        } catch (EntryPointNotFoundException) {
        } finally {
            if (first != IntPtr.Zero) Marshal.Release(first);
        }
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the given slot.
    /// </summary>
    private T Method<T>(int slot) where T : Delegate {
        return Marshal.GetDelegateForFunctionPointer<T>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(gameInput), slot * IntPtr.Size));
    }

    private void OnButton(ulong token, IntPtr context, IntPtr device,
            ulong timestamp, uint current, uint previous) {
        // Counts only the transition to pressed, so a held button counts once.
        if ((current & Share) != 0 && (previous & Share) == 0)
            Interlocked.Increment(ref presses);
    }

    /// <summary>
    /// Exchange reads and clears the count in one step, so callback increments between calls are
    /// not lost.
    /// </summary>
    internal bool Pressed() => (Interlocked.Exchange(ref presses, 0) & 1) != 0;

    public void Dispose() {
        if (gameInput == IntPtr.Zero) return;
        // Unregisters through slot 12 before the interface is released.
        if (registration != 0) Method<Unregister>(12)(gameInput, registration);
        Marshal.Release(gameInput);
        gameInput = IntPtr.Zero;
        registration = 0;
        callback = null;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ButtonCallback(ulong token, IntPtr context, IntPtr device,
        ulong timestamp, uint current, uint previous);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int RegisterButton(IntPtr input, IntPtr device, uint filter, IntPtr context,
        ButtonCallback handler, out ulong token);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Unregister(IntPtr input, ulong token);
}
