/*
 * Groups P/Invoke declarations for user32, shell32, kernel32 and shlwapi. They cover window
 * messaging and lookup, shell change notification, WOW64 file system redirection, attaching to and
 * freeing a console, and creating symbolic and hard links. Raw CreateFile and DeviceIoControl,
 * together with the reparse struct and constants, are enough to read a symbolic link's stored
 * target, and PathRelativePathToW computes relative paths.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

public static class WinAPI
{
    /// <summary>
    /// Sent with SendMessageTimeout, HWND_BROADCAST delivers WM_SETTINGCHANGE to every top-level
    /// window, and SMTO_ABORTIFHUNG keeps a hung window from stalling the sender.
    /// </summary>
    public const int HWND_BROADCAST = 0xffff;
    public const int WM_SETTINGCHANGE = 0x001A;
    public const int SMTO_ABORTIFHUNG = 0x0002;
    /// <summary>
    /// Together with HT_CAPTION, this message makes Windows treat a mouse press as a press on the
    /// title bar, which starts a window drag after ReleaseCapture.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0xA1;      // Left mouse button down on caption
    public const int HT_CAPTION = 0x2;
    /// <summary>
    /// Event id for SHChangeNotify telling the shell that file associations changed.
    /// </summary>
    public const int SHCNE_ASSOCCHANGED = 0x08000000;

    //Structures
    [StructLayout(LayoutKind.Sequential)]
    internal struct SymlinkInfo
    {
        /// <summary>
        /// Sequential layout of the symbolic-link form of the reparse data buffer. The offset and
        /// length fields are byte counts into PathBuffer, which holds the substitute and print
        /// names as UTF-16 text.
        /// </summary>
        public UInt32 ReparseTag;
        public UInt16 ReparseDataLength;
        public UInt16 Reserved;
        public UInt16 SubstituteNameOffset;
        public UInt16 SubstituteNameLength;
        public UInt16 PrintNameOffset;
        public UInt16 PrintNameLength;
        public UInt32 Flags;
        /// <summary>
        /// Marshalled inline as a fixed-size array, so an unmanaged buffer sized with
        /// Marshal.SizeOf of this struct covers the whole field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 131072)]
        public byte[] PathBuffer;
    }

    //Constants
    internal const int ioctlGetReparsePoint = 0x000900A8;
    internal const uint symLinkTag = 0xA000000C;

    [DllImport("user32.dll")]
    public static extern int SendMessage(IntPtr hWnd, uint wMsg, uint wParam, uint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static public extern IntPtr SendMessageTimeout(IntPtr hWnd,
       uint Msg, IntPtr wParam, string lParam,
       uint fuFlags, uint uTimeout, IntPtr lpdwResult);


    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    public static extern int PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern IntPtr FindWindow(string className, string caption);

    [DllImport("user32.dll")]
    public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr startChild, string className, string caption);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>
    /// Passing false turns off WOW64 file system redirection for the calling thread, and true turns
    /// it back on.
    /// </summary>
    [DllImport("Kernel32.Dll", EntryPoint = "Wow64EnableWow64FsRedirection")]
    public static extern bool EnableWow64FSRedirection(bool enable);

    /// <summary>
    /// AttachConsole(-1) attaches to the parent process's console.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int input);

    [DllImport("kernel32.dll")]
    public static extern bool FreeConsole();

    /// <summary>
    /// Get the console window handle
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetConsoleWindow();

    /// <summary>
    /// Values for the dwFlags argument of CreateSymbolicLink: 0 links to a file and 1 to a
    /// directory.
    /// </summary>
    public const int SYMBOLIC_LINK_FLAG_FILE = 0;
    public const int SYMBOLIC_LINK_FLAG_DIRECTORY = 1;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the call returned false.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", SetLastError = true)]
    internal static extern bool CreateHardLink(string lpHardlinkFileName, string lpTargetFileName, IntPtr attributes);

    /// <summary>
    /// The SafeFileHandle closes the handle when released, while DeviceIoControl takes a raw
    /// IntPtr, so the SafeFileHandle must stay referenced until that call returns.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeFileHandle CreateFile(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool DeviceIoControl(
        IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
        IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    /// <summary>
    /// Fills pszPath with the relative path from pszFrom to pszTo; pszPath needs room for MAX_PATH
    /// characters, and false comes back when no relative path exists, for example across drives.
    /// </summary>
    [DllImport("shlwapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool PathRelativePathToW(StringBuilder pszPath,
    string pszFrom, FileAttributes dwAttrFrom, string pszTo, FileAttributes dwAttrTo);

}
