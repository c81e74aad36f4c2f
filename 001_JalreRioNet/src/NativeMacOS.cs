/*
 * Declares the native entry points of IOKit, CoreFoundation, DiskArbitration, the Objective-C
 * runtime and libc, which MacOS calls to read hardware and disk identity. Frameworks are bound by
 * their full system paths. Handles and Core Foundation objects pass as IntPtr or uint, so the
 * caller owns them and must release them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace JalreRio.Net
{
	/// <summary>
	/// macOS system calls used by MacOS; elsewhere the libraries are missing and the calls throw.
	/// </summary>
	internal static class NativeMacOS
	{
		const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
		const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		const string DiskArbitration = "/System/Library/Frameworks/DiskArbitration.framework/DiskArbitration";
		const string ObjC = "/usr/lib/libobjc.dylib";
		/// <summary>
		/// Named without a path, so the runtime's usual library search finds it, unlike the
		/// framework paths above.
		/// </summary>
		const string LibC = "libc";

		internal enum CFStringEncoding : uint
		{
			/// <summary>
			/// CFString calls given this value read and write their text as UTF-8.
			/// </summary>
			kCFStringEncodingUTF8 = 0x08000100
		}

		[DllImport(IOKit)]
		internal static extern uint IOServiceGetMatchingService(uint masterPort, IntPtr matching);

		[DllImport(IOKit)]
		internal static extern IntPtr IOServiceMatching(string name);

		[DllImport(IOKit)]
		internal static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

		[DllImport(IOKit)]
		internal static extern int IOObjectRelease(uint obj);

		[DllImport(ObjC)]
		internal static extern IntPtr objc_getClass(string name);

		[DllImport(ObjC)]
		internal static extern IntPtr sel_registerName(string name);

		/// <summary>
		/// Both overloads bind the same native function. One sends a message with no argument; the
		/// other sends one string, marshalled as a null-terminated C string.
		/// </summary>
		[DllImport(ObjC)]
		internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

		[DllImport(ObjC)]
		internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, string arg);

		/// <summary>
		/// Under the Core Foundation ownership rule, objects returned by the Create and Copy calls
		/// here belong to the caller and must be released. IOKit objects use IOObjectRelease
		/// instead.
		/// </summary>
		[DllImport(CoreFoundation)]
		internal static extern void CFRelease(IntPtr cf);

		[DllImport(CoreFoundation)]
		internal static extern IntPtr CFURLCreateFromFileSystemRepresentation(IntPtr allocator, string buffer, long bufLen, [MarshalAs(UnmanagedType.I1)] bool isDirectory);

		[DllImport(CoreFoundation)]
		internal static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string cStr, CFStringEncoding encoding);

		/// <summary>
		/// The returned value belongs to the dictionary, so it is not released separately.
		/// </summary>
		[DllImport(CoreFoundation)]
		internal static extern IntPtr CFDictionaryGetValue(IntPtr dict, IntPtr key);

		[DllImport(CoreFoundation)]
		internal static extern IntPtr CFStringCreateWithFormat(IntPtr allocator, IntPtr formatOptions, IntPtr format, IntPtr arg);

		/// <summary>
		/// Copies into buffer only when the text and its terminator fit bufferSize; otherwise it
		/// returns false.
		/// </summary>
		[DllImport(CoreFoundation)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool CFStringGetCString(IntPtr theString, StringBuilder buffer, long bufferSize, CFStringEncoding encoding);

		[DllImport(DiskArbitration)]
		internal static extern IntPtr DASessionCreate(IntPtr allocator);

		[DllImport(DiskArbitration)]
		internal static extern IntPtr DADiskCreateFromVolumePath(IntPtr allocator, IntPtr session, IntPtr path);

		[DllImport(DiskArbitration)]
		internal static extern IntPtr DADiskCopyDescription(IntPtr disk);

		/// <summary>
		/// oldlenp carries the buffer size in and the number of bytes written out.
		/// </summary>
		[DllImport(LibC)]
		internal static extern int sysctlbyname(string name, byte[] oldp, ref IntPtr oldlenp, IntPtr newp, IntPtr newlen);
	}
}
