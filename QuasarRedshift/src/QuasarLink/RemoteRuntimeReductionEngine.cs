using System;
using Quasar.Computations;
using Quasar.Remoting;

namespace Quasar.Redshift.QuasarLink
{
	/// <summary>
	/// The reduction engine of a session whose program runs on a debug server (Local and Remote
	/// sessions). Functions that the IDE adds are wrapped by the session context so that a call
	/// made on the server is carried back to the IDE; lookups and enumeration go to the engine.
	/// </summary>
	public class RemoteRuntimeReductionEngine : IRuntimeReductionEngine
	{
		readonly IRuntimeReductionEngine engine;
		readonly IServer server;
		readonly IRemoteSessionContext context;

		public RemoteRuntimeReductionEngine(IRuntimeReductionEngine engine, IServer server, IRemoteSessionContext context)
		{
			this.engine = engine;
			this.server = server;
			this.context = context;
		}

		/// <summary>
		/// Adds the function through its remote-callable wrapper; when the context makes none
		/// (the session is not remote), the function itself is added.
		/// </summary>
		public void AddFunction(string name, Delegate function, bool @override = true, bool @protected = false)
		{
			Delegate remote = context != null ? context.CreateRemoteCallable(function, server) : null;
			engine.AddFunction(name, remote ?? function, @override, @protected);
		}

		public void EnumFunctions(EnumFunctionsDelegate callback, object userData)
		{
			engine.EnumFunctions(callback, userData);
		}

		public QLambdaExpression[] LookupFunction(QFunctionKey function)
		{
			return engine.LookupFunction(function);
		}
	}
}
