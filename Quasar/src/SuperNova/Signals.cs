/*
 * Turns a signal number into its text description by calling strsignal from libc.so.6 and reading
 * the result as an ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace Quasar.SuperNova
{
	public static class Signals
	{
        [DllImport("libc.so.6")]
		private static extern IntPtr strsignal([MarshalAs(UnmanagedType.SysInt)] int sig);

		public static string Lookup(int number)
		{
			return Marshal.PtrToStringAnsi(strsignal(number));
		}
	}

}
