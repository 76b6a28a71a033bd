/*
 * Entry point that hands one service instance to the service dispatcher.
 */
using System.ServiceProcess;
using Valmevo.MonitorAgent.Core;

namespace Valmevo.MonitorAgent.Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new MonitorAgentService());
        }
    }
}
