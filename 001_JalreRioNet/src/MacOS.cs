/*
 * Reads machine details on macOS through native calls: sysctl values for the CPU, Disk Arbitration
 * descriptions of the root volume, and the IOKit platform serial number. Native objects the code
 * creates are released in finally blocks. Exceptions are swallowed, so callers get null, an empty
 * string or zero instead.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace JalreRio.Net
{
	internal static class MacOS
	{
		internal static uint GetCPUSignature()
		{
			uint signature = 0;
			getMacSysctlProperty("machdep.cpu.signature", out signature);
			return signature;
		}

		internal static string GetCPUModel()
		{
			string model = null;
			getMacSysctlProperty("machdep.cpu.brand_string", out model);
			return model;
		}

		/// <summary>
		/// MediaSignature picks the media UUID instead of the volume UUID; both are looked up for
		/// the root path.
		/// </summary>
		internal static string GetDiskSignature(bool MediaSignature = false)
		{
			if (MediaSignature)
				return GetDiskProperty("DAMediaUUID", "/");

			return GetDiskProperty("DAVolumeUUID", "/");
		}

		internal static string GetSerialNumber()
		{
			string serial = string.Empty;
			string clazz = "IOPlatformExpertDevice";
			string property = "IOPlatformSerialNumber";
			uint service = 0;
			IntPtr key = IntPtr.Zero;
			IntPtr dict = IntPtr.Zero;

			try
			{
				// IOServiceGetMatchingService consumes the matching dictionary, so only the
				// returned service needs IOObjectRelease below.
				service = NativeMacOS.IOServiceGetMatchingService(0, NativeMacOS.IOServiceMatching(clazz));
				if (service == 0)
					return null;

				// The key is an NSString made with alloc and initWithUTF8String:, so it is owned
				// here and released in finally.
				key = NativeMacOS.objc_msgSend(NativeMacOS.objc_msgSend(NativeMacOS.objc_getClass("NSString"), NativeMacOS.sel_registerName("alloc")), NativeMacOS.sel_registerName("initWithUTF8String:"), property);
				dict = NativeMacOS.IORegistryEntryCreateCFProperty(service, key, IntPtr.Zero, 0);
				if (dict == IntPtr.Zero)
					return null;

				// Returns null when the service or property is missing; if an exception comes
				// first, serial stays empty.
				serial = Marshal.PtrToStringAnsi(NativeMacOS.objc_msgSend(dict, NativeMacOS.sel_registerName("UTF8String")));
			}
			catch
			{
			}
			finally
			{
				if (key != IntPtr.Zero)
					NativeMacOS.objc_msgSend(key, NativeMacOS.sel_registerName("release"));

				if (dict != IntPtr.Zero)
					NativeMacOS.CFRelease(dict);

				if (service != 0)
					NativeMacOS.IOObjectRelease(service);
			}

			return serial;
		}

		static string GetDiskProperty(string propertyName, string path)
		{
			IntPtr session = IntPtr.Zero;
			IntPtr pathurl = IntPtr.Zero;
			IntPtr disk = IntPtr.Zero;
			IntPtr dict = IntPtr.Zero;
			IntPtr format = IntPtr.Zero;
			IntPtr propertyref = IntPtr.Zero;
			IntPtr valueref = IntPtr.Zero;

			try
			{
				session = NativeMacOS.DASessionCreate(IntPtr.Zero);
				pathurl = NativeMacOS.CFURLCreateFromFileSystemRepresentation(IntPtr.Zero, path, path.Length, true);
				if (pathurl == IntPtr.Zero)
					return null;

				disk = NativeMacOS.DADiskCreateFromVolumePath(IntPtr.Zero, session, pathurl);
				if (disk == IntPtr.Zero)
					return null;

				dict = NativeMacOS.DADiskCopyDescription(disk);
				if (dict == IntPtr.Zero)
					return null;

				propertyref = NativeMacOS.CFStringCreateWithCString(IntPtr.Zero, propertyName, NativeMacOS.CFStringEncoding.kCFStringEncodingUTF8);
				// CFDictionaryGetValue returns a borrowed reference, so value is not released in
				// finally, unlike the created objects.
				IntPtr value = NativeMacOS.CFDictionaryGetValue(dict, propertyref);
				if (value == IntPtr.Zero)
					return null;

				// Formatting with "%@" turns whatever object the description holds into a CFString
				// that can be copied out.
				format = NativeMacOS.CFStringCreateWithCString(IntPtr.Zero, "%@", NativeMacOS.CFStringEncoding.kCFStringEncodingUTF8);
				valueref = NativeMacOS.CFStringCreateWithFormat(IntPtr.Zero, IntPtr.Zero, format, value);

				StringBuilder output = new StringBuilder(1024);
				// A value that fails conversion into the 1024-byte buffer falls through to
				// string.Empty, while missing pieces above return null.
				if (NativeMacOS.CFStringGetCString(valueref, output, 1024, NativeMacOS.CFStringEncoding.kCFStringEncodingUTF8))
					return output.ToString();
			}
			catch
			{
			}
			finally
			{
				// Each handle is checked before release, so an early return frees only what was
				// made.
				if (valueref != IntPtr.Zero)
					NativeMacOS.CFRelease(valueref);

				if (format != IntPtr.Zero)
					NativeMacOS.CFRelease(format);

				if (propertyref != IntPtr.Zero)
					NativeMacOS.CFRelease(propertyref);

				if (dict != IntPtr.Zero)
					NativeMacOS.CFRelease(dict);

				if (disk != IntPtr.Zero)
					NativeMacOS.CFRelease(disk);

				if (pathurl != IntPtr.Zero)
					NativeMacOS.CFRelease(pathurl);

				if (session != IntPtr.Zero)
					NativeMacOS.CFRelease(session);
			}

			return string.Empty;
		}

		static bool getMacSysctlProperty(string name, out string value)
		{
			value = null;

			try
			{
				byte[] bytes = new byte[1024];
				IntPtr length = new IntPtr(bytes.Length);

				int error = NativeMacOS.sysctlbyname(name, bytes, ref length, IntPtr.Zero, IntPtr.Zero);
				// On success, NULs and newlines at both ends are trimmed; a sysctl error gives an
				// empty string, and an exception leaves null.
				value = (0 == error) ? Encoding.UTF8.GetString(bytes).Trim(new char[] { '\0', '\n' }) : string.Empty;

				return 0 == error;
			}
			catch
			{
			}

			return false;
		}
		static bool getMacSysctlProperty(string name, out uint value)
		{
			value = 0;

			try
			{
				byte[] bytes = new byte[64];
				IntPtr length = new IntPtr(bytes.Length);

				int error = NativeMacOS.sysctlbyname(name, bytes, ref length, IntPtr.Zero, IntPtr.Zero);
				// Takes the first four bytes in host byte order; it is 0 on error or exception,
				// and GetCPUSignature passes that on.
				value = (0 == error) ? BitConverter.ToUInt32(bytes, 0) : 0;

				return 0 == error;
			}
			catch
			{
			}

			return false;
		}
	}
}
