using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessObjects;
using Xunit;

namespace YourWorldServer.Tests
{
    /// <summary>
    /// the data service's stand-in and the server, started once for all tests as Program starts them
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string ServiceUrl = "http://localhost:4533/GreenWorldEntities.svc/";

        private HttpListener dataService;
        private List<Client> clients = new List<Client>();

        public ServerFixture()
        {
            dataService = global::GreenWorldEntitiesService.Program.Start(ServiceUrl, "TestData.xml");
            Program.Start(ServiceUrl);
            SpinWait.SpinUntil(() => RegionObjectsRepository.Instance.RubbishIds.Count > 0 && RubbishBinsRepository.Instance.MapBinsCollection.Count > 0, 10000);
            Thread.Sleep(200);
        }

        /// <summary>
        /// connects a client for each player id and subscribes them, in order, to the map
        /// </summary>
        public Client[] Join(int mapId, params int[] playerIds)
        {
            List<Client> joined = new List<Client>();
            foreach (int id in playerIds)
            {
                Client client = Connect();
                client.Send(MessageFlag.Subscribe, new Player() { Id = id, MapId = mapId });
                client.Receive<Game>(MessageFlag.Game);
                joined.ForEach(other => other.Receive<Player>(MessageFlag.Subscribe));
                joined.Add(client);
            }
            return joined.ToArray();
        }

        /// <summary>
        /// clients stay open until the end of the run: the server writes to every subscribed player
        /// </summary>
        public Client Connect()
        {
            Client client = new Client();
            clients.Add(client);
            return client;
        }

        public void Dispose()
        {
            clients.ForEach(client => client.Close(false));
            Program.Stop();
            dataService.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    public class Client
    {
        private TcpClient tcpClient = new TcpClient("localhost", 4531);
        private List<byte> received = new List<byte>();

        public void Send(MessageFlag flag, object message)
        {
            StringWriter writer = new StringWriter();
            if (message is string)
                writer.Write(message);
            else
                new XmlSerializer(message.GetType()).Serialize(writer, message);

            byte[] text = Encoding.UTF8.GetBytes(writer.ToString());
            byte[] bytes = new byte[text.Length + 1];
            bytes[0] = (byte)flag;
            text.CopyTo(bytes, 1);
            tcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        public T Receive<T>(object flag)
        {
            Tuple<byte, string> message = Receive();
            Assert.Equal(Convert.ToByte(flag), message.Item1);
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(message.Item2));
        }

        /// <summary>
        /// the next message's first byte and text; an IOException when none comes in time
        /// </summary>
        public Tuple<byte, string> Receive(int timeout = 5000)
        {
            tcpClient.GetStream().ReadTimeout = timeout;
            while (true)
            {
                int end = 1;
                while (end < received.Count && !StartsMessage(end))
                    end++;

                string text = Encoding.UTF8.GetString(received.Skip(1).Take(end - 1).ToArray());
                if (received.Count > 0 && (end < received.Count || !text.StartsWith("<") || IsXml(text)))
                {
                    byte flag = received[0];
                    received.RemoveRange(0, end);
                    return Tuple.Create(flag, text);
                }

                byte[] buffer = new byte[100 * 1024];
                int count = tcpClient.GetStream().Read(buffer, 0, buffer.Length);
                if (count == 0)
                    throw new IOException("The server closed the connection.");
                received.AddRange(buffer.Take(count));
            }
        }

        /// <summary>
        /// closes the connection, or with reset, aborts it as a killed client does
        /// </summary>
        public void Close(bool reset)
        {
            if (reset)
            {
                tcpClient.Client.LingerState = new LingerOption(true, 0);
                tcpClient.Client.Close();
            }
            tcpClient.Close();
        }

        /// <summary>
        /// a first byte is a flag that XML text can't hold, or a flag before an XML declaration
        /// </summary>
        private bool StartsMessage(int index)
        {
            byte b = received[index];
            bool whiteSpace = b == 9 || b == 10 || b == 13;
            return b >= 1 && b <= (byte)MessagesIds.JoinEvent
                && (!whiteSpace || Encoding.UTF8.GetString(received.Skip(index + 1).Take(5).ToArray()) == "<?xml");
        }

        private static bool IsXml(string text)
        {
            try
            {
                XDocument.Parse(text);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }
    }
}
