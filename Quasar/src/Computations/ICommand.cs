using System;

namespace Quasar.Computations 
{
    /// <summary>
    /// Command object interface
    /// </summary>
    [System.Reflection.Obfuscation(Exclude=true, ApplyToMembers=true)]
	public interface ICommand: IDisposable
	{
        /// <summary>
        /// Adds a pin operation to the active command.
        /// </summary>
        /// <param name="pin">Pin operation</param>
        void Add(IPin pin);

        /// <summary>
        /// Gets the platform-specific stream object which is maintained by the evaluation stack and the respective computation engine.
        /// </summary>
        /// <param name="pointerType">Pointer object type.</param>
        /// <returns></returns>
        object GetStream(PointerTypes pointerType);

        /// <summary>
        /// Right before a library function is called.
        /// </summary>
        /// <param name="moduleName">Module targetd by the library call.</param>
        /// <param name="functionName">Function being called.</param>
        void BeginLibCall(string moduleName, string functionName);
        
        /// <summary>
        /// Called right after the library function has returned.
        /// </summary>
        void EndLibCall();
    }
} // namespace
