/*
 * Initializes a compute host from a context block in shared memory. The block is read into a
 * QuasarContext, and the module is created for the named device in single or double precision. The
 * context, with its error text and delegates filled in, is then written back at offset 0. InitHost
 * returns 0 on success; if any step throws, it prints the message and returns 1.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

using Quasar.TypeSystem;

namespace Quasar
{
	public sealed class NativeInterfaceExt : NativeInterface
	{
		public static int InitHost(string unused)
		{
			NativeInterfaceExt nativeInterface = new NativeInterfaceExt();
			try
			{
				using (MemoryMappedFile sharedMemory = AccessSharedMemory())
				{
					using (MemoryMappedViewAccessor accessor = sharedMemory.CreateViewAccessor())
					{
						/* read the context from the shared memory */
						byte[] buffer = new byte[Marshal.SizeOf(typeof(QuasarContext))];
						accessor.ReadArray(0, buffer, 0, buffer.Length);
						QuasarContext context = StructFromByteArray<QuasarContext>(buffer);

						string deviceName = StringMarshaler.ReadString(context.deviceName);
						if (!string.IsNullOrEmpty(deviceName))
						{
							string errorMsg;
							nativeInterface.InitModule(deviceName, context.scalarType != ScalarTypes.Single, out errorMsg);
							StringMarshaler.WriteString(context.errorMsg, errorMsg);
						}

						/* write the updated context back */
						nativeInterface.SetupDelegates(ref context);
						StructToByteArray<QuasarContext>(context, buffer);
						accessor.WriteArray(0, buffer, 0, buffer.Length);
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
			return 0;
		}

		protected override bool InitModule(string deviceName, bool useDoublePrecision, out string errorMsg)
		{
			errorMsg = null;
			dblScalar = useDoublePrecision;
			ScalarTypes scalarType = dblScalar ? ScalarTypes.Double : ScalarTypes.Single;
			try
			{
				host = (QuasarHost)QuasarHost.Create(deviceName, true, scalarType, true);
			}
			catch (Exception ex)
			{
				// Creation errors travel only through errorMsg, with the stack trace appended; the
				// method returns true either way.
				errorMsg = ex.Message + Environment.NewLine + ex.StackTrace;
			}
			return true;
		}

		public static new void Main()
		{
			NativeInterface.Main();
		}
	}
}
