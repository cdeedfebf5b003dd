/*
 * Sets the native C locale for one category by calling setlocale from libc.so.6 and returns the
 * resulting locale name.
 */
using System;
using System.Runtime.InteropServices;

namespace Quasar
{
	public static class Locale
	{
        /// <summary>
        /// The numbers are passed unchanged as the setlocale category, so they must match the C
        /// library's LC_ constants.
        /// </summary>
        public enum Category
        {
            CTYPE = 0,
            NUMERIC = 1,
            TIME = 2,
            COLLATE = 3,
            MONETARY = 4,
            MESSAGES = 5,
            ALL = 6,
            PAPER = 7,
            NAME = 8,
            ADDRESS = 9,
            TELEPHONE = 10,
            MEASUREMENT = 11,
            IDENTIFICATION = 12
        }

        [DllImport("libc.so.6")]
		private static extern IntPtr setlocale([MarshalAs(UnmanagedType.SysInt)] int sig, [MarshalAs(UnmanagedType.LPStr)] string locale);

		public static string SetNativeLocale(Category category, string locale)
		{
			// setlocale returns null on failure, so this method then returns null.
			return Marshal.PtrToStringAnsi(setlocale((int)category, locale));
		}
	}
}
