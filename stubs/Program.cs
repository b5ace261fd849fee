// Starts the stand-ins of the three web services that the plug-ins call, on this machine.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public const string ErrorLogAddress = "http://127.0.0.1:8701/DCRMErrorLogService.svc";
        public const string LicenseHttpsAddress = "https://localhost:8703/DCRMPluginLicense.svc";
        public const string CustomerPortalAddress = "http://127.0.0.1:8704/Service1.svc/getforgotemaildata";

        private static bool started;

        public static void Start()
        {
            lock (typeof(Program))
            {
                if (started)
                    return;
                Host(typeof(ErrorLogService), typeof(DCRMErrorLogIService), new HttpTransportBindingElement(), ErrorLogAddress);
                Host(typeof(LicenseService), typeof(DCRMPluginLicenseIService), new HttpsTransportBindingElement(), LicenseHttpsAddress);
                CustomerPortalService.Start("http://127.0.0.1:8704/Service1.svc/");
                started = true;
            }
        }

        // One host an address: Mono's ServiceHost listens at its first endpoint's address only.
        private static void Host(Type service, Type contract, TransportBindingElement transport, string address)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, new CustomBinding(transport), address);
            host.Open();
        }

        public static void Main()
        {
            Start();
            Console.WriteLine("error log service:       " + ErrorLogAddress);
            Console.WriteLine("licence service:         " + LicenseHttpsAddress);
            Console.WriteLine("customer portal service: " + CustomerPortalAddress);
            Console.WriteLine("Ctrl+C stops them.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
