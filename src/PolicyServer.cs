/*
 * Answers cross-domain policy requests on TCP port 943. StartPolicyServer encodes the policy once
 * and starts an asynchronous accept. Each accepted client gets one read exactly as long as the
 * expected request string, and OnReceive sends the policy only if the text matches, otherwise it
 * closes the connection. It then starts the next accept, and OnSend closes the socket once the
 * policy is sent. Callback failures are logged and call StopPolicyServer.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace YourWorldServer
{
    class PolicyServer
    {
        byte[] clientaccesspolicy;
        /// <summary>
        /// Its length, 22 characters, sizes both the receive buffer and the single read, so
        /// anything longer is cut off before the comparison.
        /// </summary>
        static string policyRequestString = "<policy-file-request/>";

        /// <summary>
        /// Allows callers from any domain (uri "*") to use TCP sockets on port 4531, the port
        /// SocketServer listens on.
        /// </summary>
        static String ClientAccessPolicy =
            "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
            "<access-policy>" +
            "<cross-domain-access>" +
            "<policy>" +
            " <allow-from>" +
            "<domain uri=\"*\" /> " +
            " </allow-from>" +
            " <grant-to>" +
            "  <socket-resource port=\"4531\" protocol=\"tcp\" />" +
            " </grant-to>" +
            " </policy>" +
            " </cross-domain-access>" +
            "</access-policy>";

        private TcpListener tcpListener;
        private TcpClient tcpClient;
        byte[] receivedBytes;

        public void StartPolicyServer()
        {
            try
            {
                clientaccesspolicy = Encoding.ASCII.GetBytes(ClientAccessPolicy);

                // Listen for client request over TCP on port 943
                // server process
                tcpListener = new TcpListener(IPAddress.Any, 943);
                tcpListener.Start();
                // Only one accept is pending at a time; the next one is started in OnReceive after
                // this client's request is handled.
                tcpListener.BeginAcceptTcpClient(OnBeginAcceptTcpClient, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating the policy server: " + ex.Message);
                StopPolicyServer();
            }
        }

        private void OnBeginAcceptTcpClient(IAsyncResult ar)
        {
            try
            {
                // initialize buffer
                receivedBytes = new byte[policyRequestString.Length];

                // Extract client reference
                tcpClient = tcpListener.EndAcceptTcpClient(ar);

                // Receive initial policy request from Silverlight client
                tcpClient.Client.BeginReceive(receivedBytes, 0, policyRequestString.Length,
                                  SocketFlags.None, OnReceive, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating the policy server: " + ex.Message);
                StopPolicyServer();
            }
        }

        private void OnReceive(IAsyncResult ar)
        {
            try
            {
                // A short or empty read produces a string that fails the comparison below, so that
                // connection is closed.
                int bytesRead = tcpClient.Client.EndReceive(ar);
                string policyRequest = Encoding.UTF8.GetString(receivedBytes, 0, bytesRead);

                if (policyRequest.Equals(policyRequestString))
                {
                    // The client goes along as async state, so OnSend closes this connection even
                    // if the field has been replaced by a newer client.
                    tcpClient.Client.BeginSend(clientaccesspolicy, 0, clientaccesspolicy.Length,
                                     SocketFlags.None, OnSend, tcpClient);
                }
                else
                {
                    tcpClient.Close();
                }

                // This runs whether or not the request matched, so one bad request doesn't stop
                // the listener from serving later clients.
                tcpListener.BeginAcceptTcpClient(OnBeginAcceptTcpClient, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing the policy server: " + ex.Message);
                StopPolicyServer();
            }
        }

        private void OnSend(IAsyncResult ar)
        {
            try
            {
                (ar.AsyncState as TcpClient).Client.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing the policy server: " + ex.Message);
                StopPolicyServer();
            }
        }

        public void StopPolicyServer()
        {
            try
            {
                if (tcpListener != null)
                    tcpListener.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing the policy server: " + ex.Message);
            }

            try
            {
                if (tcpClient != null)
                    tcpClient.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing the policy server: " + ex.Message);
            }
        }

    }
}
