/*
 * Reads macOS state through P/Invoke into CoreGraphics, CoreFoundation and the Objective-C
 * runtime: the global Esc key, whether the window is on the active Space with the cursor inside
 * it, and the global cursor position. The same partial class also runs an endless loop that
 * refreshes licenses for the channel groups every six hours.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    private static class MacCursor
    {
        private const string CG    = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        private const string ObjC   = "/usr/lib/libobjc.A.dylib";

        [DllImport(CG)] private static extern nint CGEventCreate(nint source);
        [DllImport(CG)] private static extern CGPoint CGEventGetLocation(nint ev);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRelease(nint obj);
        [DllImport(CG)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool CGEventSourceKeyState(int state, ushort key);
        [DllImport(ObjC)] private static extern nint sel_registerName(string name);
        /// <summary>
        /// The same objc_msgSend entry is declared once per return type, because the marshaller
        /// needs the exact signature for each selector.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern sbyte MsgSendBool(nint receiver, nint selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern CGPoint MsgSendPoint(nint receiver, nint selector);

        private const int CombinedSessionState = 0;
        /// <summary>
        /// 53 is the macOS virtual key code for Escape; state 0 combines the hardware and software
        /// key state.
        /// </summary>
        private const ushort KeyCodeEscape     = 53;

        /// <summary>
        /// These initializers call into libobjc when the type is first touched, so using MacCursor
        /// on another OS fails during type initialization.
        /// </summary>
        private static readonly nint SelOnActiveSpace = sel_registerName("isOnActiveSpace");
        private static readonly nint SelMouseInWindow = sel_registerName("mouseLocationOutsideOfEventStream");

        private struct CGPoint { public double X; public double Y; }

        /// <summary>Global Esc key state.</summary>
        public static bool EscDown() => CGEventSourceKeyState(CombinedSessionState, KeyCodeEscape);

        /// <summary>True when this window is on the active Space AND the mouse is over it
        /// (with 40 px of slack at the bottom).</summary>
        public static bool OverWindow(Window w)
        {
            // Without a native NSWindow handle the method answers true, so the caller treats the
            // pointer as over the window.
            if (w.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle handle || handle.NSWindow == IntPtr.Zero)
                return true;
            // The Objective-C BOOL comes back as a signed byte, and 0 means NO.
            if (MsgSendBool(handle.NSWindow, SelOnActiveSpace) == 0) return false;
            var m = MsgSendPoint(handle.NSWindow, SelMouseInWindow);
            var s = w.ClientSize;
            // For a client area of 800×600, the point (100, 630) counts as inside, (100, 650) does
            // not, and an X of -1 does not.
            return m.X >= 0 && m.X <= s.Width && m.Y >= 0 && m.Y <= s.Height + 40;
        }

        /// <summary>Screen position, origin top-left (CGEvent's own convention), y downward = positive.</summary>
        public static (double X, double Y) Location()
        {
            // A null source gives an event carrying the current cursor location. It follows the
            // Create rule, so it is released below; on failure the method returns (0,0), which
            // looks the same as the top-left corner.
            var ev = CGEventCreate(IntPtr.Zero);
            if (ev == IntPtr.Zero) return (0, 0);
            var p = CGEventGetLocation(ev);
            CFRelease(ev);
            return (p.X, p.Y);
        }
    }

    private async Task RefreshLicensesLoopAsync()
    {
        // Group ids are taken once, before the loop; non-positive ids are dropped and duplicates
        // removed, so later changes to _channels are not picked up.
        var groupIds = _channels.Select(c => c.GroupId).Where(id => id > 0).Distinct().ToList();
        while (true)
        {
            try
            {
                // The first refresh runs at once, and it cannot be cancelled.
                await _licenses.RefreshAsync(_portal, groupIds, CancellationToken.None);
            }
            catch (Exception e)
            {
                // A failure is only logged, and the loop then waits the full six hours before
                // trying again.
                Console.WriteLine("[lic] refresh: " + e.Message);
            }
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }
}
