using System;
using System.ServiceProcess;
using Service.Core.Properties;

namespace Service.Core
{
    /// <summary>
    /// The service host. Inside this class the static entry point has to be written
    /// Service.Core.Main, because the method Main hides it.
    /// </summary>
    public class Program : ServiceBase
    {
        public Program()
        {
            ServiceName = Resources.AppName;
        }

        /// <summary>
        /// A failed Init fails the start, with Main.Error as the reason the host reports.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Service.Core.Main.Init();

            if (Service.Core.Main.IsError)
            {
                throw new InvalidOperationException(Service.Core.Main.Error);
            }

            Service.Core.Main.StartProcessing();
        }

        protected override void OnStop()
        {
            Service.Core.Main.StopProcessing();
        }

        static void Main()
        {
            ServiceBase.Run(new Program());
        }
    }
}
