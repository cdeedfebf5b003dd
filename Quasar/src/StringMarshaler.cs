/*
 * Custom marshaler for strings crossing into native code. Managed strings are written to the
 * native heap as UTF-16 on Windows or UTF-32 elsewhere, native strings are read back with the same
 * encoding, and native copies are released with UnixMarshal.FreeHeap. WriteString and ReadString
 * apply that encoding to fixed byte arrays.
 */
using System;
using System.Text;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Mono.Unix;

namespace Quasar
{
	public class StringMarshaler : ICustomMarshaler {
		public static readonly StringMarshaler Instance = new StringMarshaler();

		public static readonly Encoding Encoding = (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows) ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF32;
		
		public StringMarshaler() {}

		/// <summary>
		/// The runtime looks up this static method on any ICustomMarshaler; the cookie string is
		/// ignored and the one shared instance is returned.
		/// </summary>
		public static ICustomMarshaler GetInstance(string s) {
			return Instance;
		}

		public static void WriteString(byte[] array, string str) {
			if (str != null) {
				Encoding.GetBytes(str, 0, str.Length, array, 0);
			}
			else {
				Array.Clear(array, 0, array.Length);
			}
		}
		public static string ReadString(byte[] array) {
			string s = Encoding.GetString(array, 0, array.Length);
			int i = 0;
			// Stops at the first NUL character, so a zero-padded buffer yields only the text
			// before the padding; if there is no NUL, the whole decoded string is returned.
			for (; i < s.Length && s[i] != 0; i++){}

			return s.Substring(0, i);
		}

		public void CleanUpManagedData(object o) {}

		public void CleanUpNativeData(IntPtr pNativeData) {
			UnixMarshal.FreeHeap(pNativeData);
		}

		public int GetNativeDataSize() {
			return IntPtr.Size;
		}

		public IntPtr MarshalManagedToNative (Object obj)  {
			string str = obj as String;
			if (str == null) {
				return IntPtr.Zero;
			}
			else {
				return UnixMarshal.StringToHeap(str, Encoding);
			}
		}

		public Object MarshalNativeToManaged(IntPtr pNativeData) {
			return UnixMarshal.PtrToString(pNativeData, Encoding);
		}
	}
}
