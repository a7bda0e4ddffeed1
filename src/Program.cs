using System;
using System.ServiceModel;

using log4net.Config;

namespace JalraNo.Feedsource.Provider
{
    public static class Program
    {
        /// <summary>
        /// Starts the manager before the host, so saved enabled folders are watched before any
        /// client connects, and stops it after the host closes, so the data are saved even when no
        /// client ever connected.
        /// </summary>
        public static void Main()
        {
            XmlConfigurator.Configure();
            SyndicationManager.Instance.Start();

            var host = new ServiceHost(typeof(SyndicationServiceProvider));
            host.Open();

            foreach (var endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("Listening on {0}", endpoint.Address);
            }

            Console.WriteLine("Press Enter to stop");
            Console.ReadLine();

            host.Close();
            SyndicationManager.Instance.Stop();
        }
    }
}
