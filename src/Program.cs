/*
 * The console entry point reads ServiceUrl from the app settings, starts the servers and stops
 * them when Enter is pressed.
 */
using System;
using System.Configuration;

namespace YourWorldServer
{
    public class Program
    {
        private static SocketServer socketServer;
        private static PolicyServer policyServer;

        static void Main(string[] args)
        {
            Start(ConfigurationManager.AppSettings["ServiceUrl"]);

            Console.WriteLine("Press Enter to stop the server.");
            Console.ReadLine();

            Stop();
        }

        /// <summary>
        /// loads the game data from the data service and starts the policy and socket servers
        /// </summary>
        public static void Start(string serviceUrl)
        {
            socketServer = new SocketServer(serviceUrl);
            RegionObjectsRepository.Instance.Initialize();
            RubbishBinsRepository.Instance.Initialize();

            policyServer = new PolicyServer();
            policyServer.StartPolicyServer();
            // The socket server starts listening last, after the repositories are initialized and
            // the policy server is up.
            socketServer.StartSocketServer();
        }

        public static void Stop()
        {
            // The servers stop in the reverse order of starting: the socket server first, then the
            // policy server.
            socketServer.StopSocketServer();
            policyServer.StopPolicyServer();
        }
    }
}
