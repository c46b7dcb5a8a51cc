using System.ServiceProcess;
using System.Threading;

namespace DCHUService
{
    internal static class Program
    {
        static void Main()
        {
#if DEBUG
            Service1 service = new Service1();
            service.OnDebug();
            Thread.Sleep(Timeout.Infinite);
#else
            ServiceBase.Run(new Service1());
#endif
        }
    }
}
