using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EvreBex
{
    // The unread count as a badge over the launcher's taskbar button.
    internal static class Taskbar
    {
        public static void SetCount(IntPtr handle, int count)
        {
            try
            {
                var list = (ITaskbarList3)new TaskbarList();
                list.HrInit();
                if (count <= 0) { list.SetOverlayIcon(handle, IntPtr.Zero, null); return; }
                using (var bmp = new Bitmap(16, 16))
                {
                    using (var g = Graphics.FromImage(bmp))
                    using (var font = new Font("Segoe UI", count > 9 ? 6.5f : 8f, FontStyle.Bold, GraphicsUnit.Point))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.FillEllipse(Brushes.Red, 0, 0, 15, 15);
                        var text = count > 99 ? "99" : count.ToString();
                        var size = g.MeasureString(text, font);
                        g.DrawString(text, font, Brushes.White, (16 - size.Width) / 2, (16 - size.Height) / 2);
                    }
                    var icon = bmp.GetHicon();
                    try { list.SetOverlayIcon(handle, icon, count + " unread"); }
                    finally { DestroyIcon(icon); }
                }
            }
            // Where the taskbar can't be reached (no shell, no COM), the badge is skipped.
            catch (Exception e) { Log.Write("taskbar badge: " + e.Message); }
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        private class TaskbarList { }

        // Only the methods up to SetOverlayIcon, in their vtable order.
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
            void RegisterTab(IntPtr tab, IntPtr mdi);
            void UnregisterTab(IntPtr tab);
            void SetTabOrder(IntPtr tab, IntPtr insertBefore);
            void SetTabActive(IntPtr tab, IntPtr mdi, uint reserved);
            void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarSetImageList(IntPtr hwnd, IntPtr images);
            void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        }
    }
}
