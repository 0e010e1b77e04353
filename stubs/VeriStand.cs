// Stand-in for the NI VeriStand server API that the host supplies: only the members that Mdl.cs calls.
// A service claims its name with a locked file in the temp folder and closes when standard input ends.
using System;
using System.IO;
using System.Threading;

namespace NationalInstruments.VeriStand
{
    public class Error
    {
        public bool IsError { get; set; }
    }
}

namespace NationalInstruments.VeriStand.Contracts
{
    public interface IServiceStatusCallback
    {
        void OnServiceClosing();
        void MaintainServiceConnection();
    }
}

namespace NationalInstruments.VeriStand.ServerAPI
{
    public class ServerMdlWrapServices
    {
        public static readonly ServerMdlWrapServices TheInstance = new ServerMdlWrapServices();
        private Contracts.IServiceStatusCallback _callback;
        private FileStream _claim;
        private string _name;

        public void RegisterCallback(string name, Contracts.IServiceStatusCallback callback)
        {
            _callback = callback;
        }

        public Error StartService(string name)
        {
            try
            {
                _claim = new FileStream(Path.Combine(Path.GetTempPath(), name + ".service"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Console.Error.WriteLine("Service " + name + " is already running");
                return new Error { IsError = true };
            }
            _name = name;
            Console.WriteLine("Service " + name + " started");
            new Thread(() => { Console.In.ReadToEnd(); _callback.OnServiceClosing(); }) { IsBackground = true }.Start();
            return new Error();
        }

        public void StopService()
        {
            _claim.Dispose();
            Console.WriteLine("Service " + _name + " stopped");
        }
    }
}
