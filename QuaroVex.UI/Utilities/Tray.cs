/*
 * Finds Explorer's tray windows by class name and sweeps synthetic mouse moves over each icon
 * toolbar's client area on a 5-pixel grid.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaroVex.UI.Utilities
{
    public static class Tray
    {
        private const uint WmMouseMove = 0x0200;

        /// <summary>
        /// Sequential layout matches the Win32 RECT that GetClientRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out Rect rect);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Clears the notification-area icons that ended processes left behind: moving the mouse
        /// over each tray toolbar makes Explorer drop the icons whose process is gone.
        /// </summary>
        public static void RefreshTrayArea()
        {
            var taskbar = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            var notifyArea = FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
            var pager = FindWindowEx(notifyArea, IntPtr.Zero, "SysPager", null);
            RefreshToolbar(FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null));

            var overflow = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "NotifyIconOverflowWindow", null);
            RefreshToolbar(FindWindowEx(overflow, IntPtr.Zero, "ToolbarWindow32", null));
        }

        private static void RefreshToolbar(IntPtr toolbar)
        {
            // A zero handle (window not found) or a failed call skips the toolbar. The client
            // rectangle starts at 0,0, so Right and Bottom are the width and height.
            if (toolbar == IntPtr.Zero || !GetClientRect(toolbar, out var rect)) return;
            // lParam packs y into the high word and x into the low word, so x 10 and y 20 give (20
            // << 16) + 10 = 1310730.
            for (var x = 0; x < rect.Right; x += 5)
                for (var y = 0; y < rect.Bottom; y += 5)
                    SendMessage(toolbar, WmMouseMove, IntPtr.Zero, (IntPtr)((y << 16) + x));
        }
    }
}
