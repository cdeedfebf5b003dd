/*
 * Returns only the stream's first Length bytes, dropping the unused capacity that GetBuffer
 * includes.
 */
using System.IO;
using Quasar.Compiler;

namespace Quasar.Remoting
{
	public static class TransferableHelpers
	{
		public static byte[] ToByteArray(this MemoryStream stream) {
			return Compiler.Utils.Subarray(stream.GetBuffer(), 0, (int)stream.Length);
		}
	}
}
