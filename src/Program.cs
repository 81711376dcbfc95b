/*
 * Process entry point: it hands a single LAServiceMain instance to the service control manager
 * through ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;

namespace LAService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            
            ServicesToRun = new ServiceBase[] { new LAServiceMain() };          
            ServiceBase.Run(ServicesToRun);

        }
    }
}
