using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Moves files to the Windows recycle bin through the shell (SHFileOperation), so that a
	/// file deleted in the workspace browser can be restored.
	/// </summary>
	public static class Recycle
	{
		const uint FO_DELETE = 3;
		const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct SHFILEOPSTRUCT
		{
			public IntPtr hwnd;
			public uint wFunc;
			public string pFrom;
			public string pTo;
			public ushort fFlags;
			public bool fAnyOperationsAborted;
			public IntPtr hNameMappings;
			public string lpszProgressTitle;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

		/// <summary>
		/// Moves the file to the recycle bin without asking.
		/// </summary>
		/// <exception cref="Win32Exception">The shell could not move the file.</exception>
		public static void DeleteFileOperation(string path)
		{
			var operation = new SHFILEOPSTRUCT
			{
				wFunc = FO_DELETE,
				// The list of names ends with a double null character.
				pFrom = path + "\0\0",
				fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI),
			};
			int result = SHFileOperation(ref operation);
			if (result != 0)
				throw new Win32Exception(result);
		}
	}
}
