/*
 * Keeps a model-wrapper service running while both the service and a watched parent process stay
 * alive. Main reads the parent's process id and a label from the arguments, starts the service
 * under their combined name, then blocks until one of two events fires. A registered callback sets
 * the first event when the service reports closing; a one-second timer sets the second once the
 * parent has exited. Only the parent-exit path stops the service explicitly.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace NationalInstruments.VeriStand.MdlWrapExe
{
    class Program
    {
        private class ServiceStatusCallbackForMdlWrapExe : Contracts.IServiceStatusCallback
        {
            private AutoResetEvent _serviceClosing;
            public ServiceStatusCallbackForMdlWrapExe(AutoResetEvent serviceClosing)
            {
                _serviceClosing = serviceClosing;
            }

            public void OnServiceClosing()
            {
                _serviceClosing.Set();
            }

            public void MaintainServiceConnection()
            { }
        }

        private class ProcessStatusChecker
        {
            private AutoResetEvent _processClosedEvent;
            private Process _process;
            private bool _processClosed;
            
            public ProcessStatusChecker(Process process, AutoResetEvent processClosedEvent)
            {
                _process = process;
                _processClosedEvent = processClosedEvent;
                // A null process counts as already closed, so its event is never set and only the
                // service closing can end the wait.
                _processClosed = (process == null);
            }

            public void CheckStatus(Object stateInfo)
            {
                // The flag makes the event fire at most once even though the timer keeps ticking.
                if(!_processClosed && _process.HasExited)
                {
                    _processClosed = true;
                    _processClosedEvent.Set();
                }
            }
        }

        public static void Main(string[] args)
        {
            Process parentProcess = null;
            string processId = string.Empty;
            string mdlNonRtLabel = args.Length > 1 ? args[1] : string.Empty;
            if (args.Length > 0)
            {
                processId = args[0];
                int pId;
                // An id that fails to parse leaves parentProcess null.
                if(int.TryParse(processId, out pId))
                {
                    try
                    {
                        parentProcess = Process.GetProcessById(pId);
                    }
                    catch
                    {
                        // NonRt Model Host is not running 
                    }
                }
            }

            using (AutoResetEvent serviceClosingEvent = new AutoResetEvent(false))
            using (AutoResetEvent processClosedEvent = new AutoResetEvent(false))
            using (new Timer(new ProcessStatusChecker(parentProcess,processClosedEvent).CheckStatus, null, 0, 1000))
            {
                ServerAPI.ServerMdlWrapServices.TheInstance.RegisterCallback("MdlWrapExe", new ServiceStatusCallbackForMdlWrapExe(serviceClosingEvent));
                
                // Arguments "1234" and "A" give the name "1234_A"; with no label it is "1234_".
                Error error = ServerAPI.ServerMdlWrapServices.TheInstance.StartService(processId + "_" + mdlNonRtLabel);
                if (!error.IsError)
                {
                    int index = WaitHandle.WaitAny(new WaitHandle[] { serviceClosingEvent, processClosedEvent });
                    // Index 1 is processClosedEvent, by its position in the array.
                    if(index == 1)
                    {
                        ServerAPI.ServerMdlWrapServices.TheInstance.StopService();
                    }
                }
            }
        }
    }
}
