/*
 * Sends Windows shell and console notifications, each behind a platform check so other platforms
 * skip the call; only isConsolePresent has a non-Windows path.
 */
using System;

namespace Talvavan.BRIVETOR
{
    public static class OSSpecific
    {
        public static void RefreshDesktop()
        {
            try
            {
                if (JaldaTro.Platform.isWindows)
                {
                    // Walks from Progman to its SHELLDLL_DefView child and then to that child's
                    // SysListView32, the desktop icon list, and posts an F5 press to it to refresh
                    // the icons.
                    IntPtr desktopHwndFolderView = WinAPI.FindWindowEx(WinAPI.FindWindowEx(WinAPI.FindWindow("Progman", "Program Manager"), IntPtr.Zero, "SHELLDLL_DefView", null), IntPtr.Zero, "SysListView32", null);
                    WinAPI.PostMessage(desktopHwndFolderView, (uint)WM.WM_KEYDOWN, new IntPtr((int)KEYCODE.VK_F5), IntPtr.Zero);
                    // Bit 31 of a key-up lParam is the transition flag, which is set for key
                    // releases.
                    WinAPI.PostMessage(desktopHwndFolderView, (uint)WM.WM_KEYUP, new IntPtr((int)KEYCODE.VK_F5), new IntPtr(unchecked((int)0x80000000)));
                }
            }
            catch { }
        }

        public static void EnvironmentChangeNotify()
        {
            if (JaldaTro.Platform.isWindows)
            {
                // Broadcasts to all top-level windows (0xffff is HWND_BROADCAST) that the
                // environment changed, giving each window up to 2000 ms.
                WinAPI.SendMessageTimeout((IntPtr)0xffff, (uint)WM.WM_SETTINGCHANGE, IntPtr.Zero, "Environment", 2, 2000, IntPtr.Zero);
            }
        }

        public static void ShellChangeNotify()
        {
            if (JaldaTro.Platform.isWindows)
            {
                WinAPI.SHChangeNotify((uint)SHCNE.SHCNE_ASSOCCHANGED, (uint)SHCNF.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
        }

        public static void FreeConsole()
        {
            if (JaldaTro.Platform.isWindows)
            {
                WinAPI.FreeConsole();
            }
        }

        public static bool isConsolePresent
        {
            get
            {
                // Any exception, such as one from reading Console.WindowHeight with no terminal
                // attached, yields false.
                try
                {
                    if (JaldaTro.Platform.isWindows)
                        return WinAPI.GetConsoleWindow() != IntPtr.Zero;
                    else
                        return Environment.UserInteractive && Console.WindowHeight > 0;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
