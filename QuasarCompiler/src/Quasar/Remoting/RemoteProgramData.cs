/*
 * Holds one client's uploaded program on the server and starts at most one RemoteServerThread per
 * computation device to run it. Server sizes the threads array to the device count, and Dispose
 * shuts down every started thread and clears its slot.
 */
using System;
using System.Runtime.Remoting;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;

namespace Quasar.Remoting
{
    class RemoteProgramData : MarshalByRefObject,IProgramData
    {
        public Server.AuthenticationInfo authenticationInfo;

        public RemoteServerThread[] threads;
        public CompiledProgram[] programs;

        /// <summary>
        /// Every thread this object starts receives these settings, with remoting enabled.
        /// </summary>
        public RuntimeSettings runtimeSettings = new RuntimeSettings()
                                                              {
                                                                  TypeEnvironment = new TypeSystem.TypeEnvironment(),
                                                                  EnableRemoting=true
                                                              };
        
        public Server server;

        public RemoteProgramData()
        {
        }

        

        public void StartThread(int deviceId,ModuleTargets target,int ordinal)
        {
            // Each slot is filled only once, so later calls for the same device reuse its running
            // thread. Initialize returns only after that thread has finished its setup.
            if(threads[deviceId]==null)
            {
                threads[deviceId] = new RemoteServerThread() { server = this.server, programs = this.programs, authenticationInfo = authenticationInfo };
                threads[deviceId].Initialize(deviceId,target,ordinal,runtimeSettings,this);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            for (int i = 0; i < threads.Length; i++)
            {
                if (this.threads[i] != null)
                {
                    this.threads[i].Dispose();
                    // Clearing the slot lets a later StartThread create a fresh thread for that
                    // device.
                    this.threads[i] = null;
                }
            }
        }

        #endregion
    }
}
