/*
 * Runs the game server on TCP port 4531. Each accepted client gets a 100 KB buffer and a chain of
 * asynchronous reads, and each completed read is treated as one whole message. MessageReceived
 * dispatches that message on its first byte, a MessageFlag, and then starts the next read.
 * Messages are a flag byte followed by UTF-8 text, mostly XML-serialized objects, and replies use
 * the same layout. mapPlayers groups player streams by map id and is also the lock that serializes
 * the handlers, disconnect cleanup and GameManager's initialization callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using BusinessObjects;
using System.Linq;
using System.Data.Services.Client;
using System.Diagnostics;

namespace YourWorldServer
{
    public class SocketServer
    {
        #region fields
        private TcpListener tcpListener;
        private TcpClient tcpClient;

        /// <summary>
        /// Holds every accepted client's writer so StopSocketServer can close them all. An entry is
        /// removed when its read returns zero bytes.
        /// </summary>
        private List<StreamWriter> clientConnections;
        /// <summary>
        /// Maps a map id to the streams of the players subscribed on that map, and broadcasts for a
        /// map go to this list. The dictionary is also the lock object for all shared state in this
        /// class.
        /// </summary>
        private Dictionary<int, List<PlayerStream>> mapPlayers;

        public string WebServicesLocation { get; set; }
        /// <summary>
        /// Static, so it reflects the latest StartSocketServer or StopSocketServer call on any
        /// instance.
        /// </summary>
        public static bool IsStarted { get; set; }
        /// <summary>
        /// 102,400 bytes, which caps the size of any single message because one read is handled as
        /// one message.
        /// </summary>
        private int bufferSize = 1024 * 100;
        #endregion

        #region constructors
        public SocketServer(string serviceUrl)
        {
            try
            {
                clientConnections = new List<StreamWriter>();
                mapPlayers = new Dictionary<int, List<PlayerStream>>();
                WebServicesLocation = serviceUrl;

                // These are static settings, so every SocketServer instance shares the last URL
                // given.
                GameManager.ServiceUrl = WebServicesLocation;
                RegionObjectsRepository.ServiceUrl = WebServicesLocation;
                RubbishBinsRepository.ServiceUrl = WebServicesLocation;

                // When GameManager signals that a game is ready, GameInitializationCompleted sends
                // that game to the first player listed on its map.
                GameManager.Instance.GameInitializationCompleted = GameInitializationCompleted;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Initialization Error: " + ex.Message);
            }
        }
        #endregion

        public void StartSocketServer()
        {
            try
            {
                Console.WriteLine(" --- Starting the server...");
                tcpListener = new TcpListener(IPAddress.Any, 4531);
                tcpListener.Start();
                tcpListener.BeginAcceptTcpClient(OnBeginAcceptTcpClient, null);
                // Set only after the listener has started. A failure skips this line and
                // StopSocketServer sets the flag to false.
                IsStarted = true;
                Console.WriteLine(" --- Server started successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error starting the server: " + ex.Message);
                StopSocketServer();
            }
        }

        public void StopSocketServer()
        {
            Console.WriteLine(" --- Stopping the server...");

            // The lock applies only to the try statement that closes client writers. The listener
            // and client shutdown after it run unlocked.
            lock (mapPlayers)
            try
            {
                if (clientConnections != null)
                {
                    foreach (StreamWriter connection in clientConnections)
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing the sockets server: " + ex.Message);
            }

            try
            {
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing the sockets server: " + ex.Message);
            }

            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing the sockets server: " + ex.Message);
            }

            Console.WriteLine(" --- Stop server succeeded.");
            IsStarted = false;
        }

        public void OnBeginAcceptTcpClient(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("Client connected successfully");

                //start listening the request from this client
                tcpClient = tcpListener.EndAcceptTcpClient(ar);

                StreamWriter streamClient = new StreamWriter(tcpClient.GetStream());
                byte[] buffer = new byte[bufferSize];
                AsyncCallback callback = new AsyncCallback(MessageReceived);
                // Stream is the raw network stream, and handlers write to it directly rather than
                // through the StreamWriter, so their writes don't depend on AutoFlush.
                Payload payload = new Payload()
                {
                    Buffer = buffer,
                    Stream = streamClient.BaseStream
                };

                // The read starts before the writer is registered, so a fast first message can be
                // handled while the client isn't yet in clientConnections.
                streamClient.BaseStream.BeginRead(buffer, 0, bufferSize, callback, payload);
                lock (mapPlayers)
                    clientConnections.Add(streamClient);

                // turn on auto-flush.
                streamClient.AutoFlush = true;

                //begin accept next client
                tcpListener.BeginAcceptTcpClient(OnBeginAcceptTcpClient, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection Error, please restart the server: " + ex.Message);
                StopSocketServer();
            }
        }

        private void MessageReceived(IAsyncResult result)
        {
            try
            {
                Payload payload = result.AsyncState as Payload;

                // EndRead returns 0 once the client has closed its side of the connection.
                int bytesRead = payload.Stream.EndRead(result);

                if (payload == null)
                {
                    throw new ArgumentException("The message payload should not be null!");
                }

                //no bytes were read: the client closed the connection, close it and drop its player
                if (bytesRead < 1)
                {
                    // The stream is closed before PingAllPlayers runs, so the ping to this player
                    // throws ObjectDisposedException. That removes the player from GameManager,
                    // its game and its map list.
                    lock (mapPlayers)
                    {
                        payload.Stream.Close();
                        clientConnections.RemoveAll(c => c.BaseStream == payload.Stream);
                        PingAllPlayers();
                    }
                    return;
                }

                //one message at a time: the handlers share the players, maps and games
                lock (mapPlayers)
                switch ((MessageFlag)payload.Buffer[0])
                {
                    case MessageFlag.Subscribe:
                        PlayerSubscribed(payload, bytesRead);
                        break;
                    case MessageFlag.Move:
                        MoveToPosition(payload, bytesRead);
                        break;
                    case MessageFlag.Unsubscribe:
                        Unsubscribe(payload, bytesRead);
                        break;
                    case MessageFlag.Bins:
                        BinsStatusUpdate(payload, bytesRead);
                        break;
                    case MessageFlag.Event:
                        EventsManager.Instance.StartAnEvent(payload, bytesRead);
                        break;
                    case MessageFlag.EventFeedBack:
                        EventsManager.Instance.ReceiveEventFeedBack(payload, bytesRead);
                        break;
                    case MessageFlag.QuizResult:
                        EventsManager.Instance.ReceiveEventFeedBack(payload, bytesRead);
                        break;
                    case MessageFlag.Communicate:
                        PalyersCommunicator.Instance.ChatMessageReceived(payload, bytesRead);
                        break;
                    case MessageFlag.ChallengeRequest:
                        PalyersCommunicator.Instance.PlayerConnectionRequest(payload, bytesRead);
                        break;
                    case MessageFlag.ChallengeResponse:
                        PalyersCommunicator.Instance.PlayerConnectionResponse(payload, bytesRead);
                        break;
                    case MessageFlag.BuildQuestUpdate:
                        EventsManager.Instance.BuildQuestUpdate(payload, bytesRead);
                        break;
                }

                AsyncCallback callback = new AsyncCallback(MessageReceived);
                // Each completed read starts exactly one new read into the same buffer, so a
                // client never has two reads pending. Every catch branch ends the chain for this
                // client.
                payload.Stream.BeginRead(payload.Buffer, 0, bufferSize, callback, payload);
            }
            catch (Exception ex)
            {
                // A connection reset inside the wrapping exception only pings the players to drop
                // the dead one. Other socket errors are just logged, and any other failure stops
                // the whole server.
                if (ex.InnerException is SocketException)
                {
                    SocketException sockex = ex.InnerException as SocketException;

                    if (sockex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        lock (mapPlayers)
                            PingAllPlayers();
                    }
                    else
                    {
                        Console.WriteLine("Socket Error: " + sockex.SocketErrorCode);
                    }
                }
                else
                {
                    Console.WriteLine("Connection Error, please restart the server: " + ex.Message);
                    StopSocketServer();
                }
            }
        }

        /// <summary>
        /// Deserializes the Player and sends back the map's current Game if one exists, with the
        /// new player inserted at index 0. Players already on the map get the raw subscribe bytes.
        /// The new stream is then registered in mapPlayers and GameManager.
        /// </summary>
        private void PlayerSubscribed(Payload payload, int bytesRead)
        {
            try
            {
                Console.WriteLine("Subscribing Player...");
                // Skips the flag byte: a 300-byte read gives 299 bytes of XML starting at index 1.
                string objectString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

                XmlSerializer ser = new XmlSerializer(typeof(Player));
                StringReader stringReader = new StringReader(objectString);
                Player player = ser.Deserialize(stringReader) as Player;

                Game game = GameManager.Instance.GetGame(player.MapId);

                // With no game yet, nothing is sent here. The player still joins the map's list,
                // and the initialization callback later serves whichever player is first in it.
                if (game != null)
                {
                    //adding the player to the game player list to send to all other players
                    game.Players.Insert(0, player);

                    ser = new XmlSerializer(typeof(Game));
                    StringWriter stringWriter = new StringWriter();
                    ser.Serialize(stringWriter, game);
                    string objString = stringWriter.ToString();
                    byte[] objBytes = Encoding.UTF8.GetBytes(objString);
                    byte[] payloadWithFlag = new byte[objBytes.Length + 1];
                    payloadWithFlag[0] = (byte)MessageFlag.Game;
                    objBytes.CopyTo(payloadWithFlag, 1);

                    payload.Stream.Write(payloadWithFlag, 0, payloadWithFlag.Length);
                }

                if (!mapPlayers.ContainsKey(player.MapId))
                {
                    mapPlayers.Add(player.MapId, new List<PlayerStream>());
                }

                // Forwarding happens before the new stream is added, so the subscriber never
                // receives its own subscribe message.
                foreach (PlayerStream p in mapPlayers[player.MapId])
                {
                    Debug.Assert(p.Stream != null);
                    p.Stream.Write(payload.Buffer, 0, bytesRead);
                }

                PlayerStream playerStream = new PlayerStream()
                {
                    Player = player,
                    Stream = payload.Stream
                };

                mapPlayers[player.MapId].Add(playerStream);
                GameManager.Instance.AddGamePlayer(playerStream);

                Console.WriteLine("Player Subscribed.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Subscribing Player Error: " + ex.Message);
            }
        }

        private void GameInitializationCompleted(Game game)
        {
            // Takes the same lock as the message handlers because it reads mapPlayers and writes
            // to a player's stream.
            lock (mapPlayers)
            try
            {
                Console.WriteLine("Initializing Game...");

                // If no player is registered for this map, the lookup throws, and the catch then
                // stops the whole server.
                PlayerStream firstPlayer = mapPlayers[game.MapId][0];

                //adding the firts player to the user list, so he gets his map already populated
                game.Players.Add(firstPlayer.Player);

                XmlSerializer ser = new XmlSerializer(typeof(Game));
                StringWriter stringWriter = new StringWriter();
                ser.Serialize(stringWriter, game);
                string gameString = stringWriter.ToString();
                byte[] gameBytes = Encoding.UTF8.GetBytes(gameString);
                byte[] gameBytesWithFlag = new byte[gameBytes.Length + 1];
                gameBytesWithFlag[0] = (byte)MessageFlag.Game;
                gameBytes.CopyTo(gameBytesWithFlag, 1);

                firstPlayer.Stream.Write(gameBytesWithFlag, 0, gameBytesWithFlag.Length);

                Console.WriteLine("Game Initialized.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Game Inicialization Error: " + ex.Message);
                StopSocketServer();
            }
        }

        private void MoveToPosition(Payload payload, int bytesRead)
        {
            try
            {
                string objectString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

                XmlSerializer ser = new XmlSerializer(typeof(MoveMessage));
                StringReader stringReader = new StringReader(objectString);
                MoveMessage moveMessage = ser.Deserialize(stringReader) as MoveMessage;

                int mapId = 0;

                // Picks the map whose list holds exactly one stream with the sender's id. If none
                // matches, mapId stays 0 and map 0's game is used.
                foreach (int map in mapPlayers.Keys)
                {
                    if (mapPlayers[map].Count(c => c.Player.Id == moveMessage.PlayerId) == 1)
                    {
                        mapId = map;
                        break;
                    }
                }

                Game game = GameManager.Instance.GetGame(mapId);

                // If the player isn't in the game, FirstOrDefault gives null and the next line
                // throws. The catch logs it and nothing is broadcast.
                Player player = game.Players.Where(obj => obj.Id == moveMessage.PlayerId).FirstOrDefault();
                player.Y = moveMessage.Y;
                player.X = moveMessage.X;

                //game grid [|] position[x, y]
                int gameGridX = (game.Grid.Count - (int)(player.Y / Consts.MapTileWidth)) - 1;
                // The row counts Y from the far end of the grid, and the column comes from X. With
                // 20 rows, tile sizes of 32, Y = 100 and X = 70: row = 20 - 3 - 1 = 16, column =
                // 2.
                int gameGridY = (int)(player.X / Consts.MapTileHeight);

                // A position off the grid skips the pickup, but the move is still broadcast.
                if (gameGridX >= 0 && gameGridY >= 0 && gameGridX < game.Grid.Count && gameGridY < game.Grid[gameGridX].Count)
                {
                    GameObject rubb = null;

                    // Only ids above 0 are looked up. A picked cell is set to 0, so a second move
                    // onto it picks nothing.
                    int rubbishId = game.Grid[gameGridX][gameGridY];
                    if (rubbishId > 0)
                    {
                        rubb = RegionObjectsRepository.Instance.GetRubbishForId(rubbishId);
                    }

                    if (rubb != null)
                    {
                        rubb.GridX = gameGridX;
                        rubb.GridY = gameGridY;

                        // Attaching the rubbish, with its cell, tells every client which object
                        // was picked up.
                        moveMessage.Payload = rubb;

                        game.Grid[gameGridX][gameGridY] = 0;
                    }
                }

                StringWriter stringWriter = new StringWriter();
                ser.Serialize(stringWriter, moveMessage);
                string objString = stringWriter.ToString();
                byte[] objBytes = Encoding.UTF8.GetBytes(objString);
                byte[] payloadWithFlag = new byte[objBytes.Length + 1];
                payloadWithFlag[0] = (byte)MessageFlag.Move;
                objBytes.CopyTo(payloadWithFlag, 1);

                //broadcast the message to all connected clients
                foreach (PlayerStream p in mapPlayers[mapId])
                {
                    Debug.Assert(p.Stream != null);
                    p.Stream.Write(payloadWithFlag, 0, payloadWithFlag.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Player Move To Position Command Error: " + ex.Message);
            }
        }

        private void Unsubscribe(Payload payload, int bytesRead)
        {
            try
            {
                Console.WriteLine("Unsubscribing Player...");
                string objectString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

                int id = 0;
                // The body is the player id as plain text rather than XML. Text that doesn't parse
                // as an int is ignored without a reply.
                bool parsed = int.TryParse(objectString, out id);

                if (!parsed)
                {
                    return;
                }

                int mapId = 0;
                PlayerStream playerStream = null;

                // Only the first map holding the id is handled. The broadcast runs before the
                // removal, so the leaving player also receives the message.
                foreach (int map in mapPlayers.Keys)
                {
                    playerStream = mapPlayers[map].Where(obj => obj.Player.Id == id).FirstOrDefault();

                    if (playerStream != null)
                    {
                        mapId = map;
                        Game game = GameManager.Instance.GetGame(mapId);

                        game.Players.Remove(playerStream.Player);

                        foreach (PlayerStream p in mapPlayers[mapId])
                        {
                            p.Stream.Write(payload.Buffer, 0, bytesRead);
                        }

                        mapPlayers[mapId].Remove(playerStream);
                        break;
                    }
                }

                Console.WriteLine("Player Unsubscribed.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Player Unsubscribe Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Ask clears the rubbish's cell and game entry, adds it to the chosen bin, tops up the
        /// rubbish if few remain, and reports Success to the other players. Failure writes the id
        /// back into its cell and forwards the raw message to the other players. Any other status
        /// does nothing.
        /// </summary>
        private void BinsStatusUpdate(Payload payload, int bytesRead)
        {
            try
            {
                string objectString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

                XmlSerializer ser = new XmlSerializer(typeof(BinsUpdateMessage));
                StringReader stringReader = new StringReader(objectString);
                BinsUpdateMessage binsMessage = ser.Deserialize(stringReader) as BinsUpdateMessage;

                int mapId = 0;

                // Uses the same map lookup as MoveToPosition, so an unknown sender falls back to
                // map 0.
                foreach (int map in mapPlayers.Keys)
                {
                    if (mapPlayers[map].Count(c => c.Player.Id == binsMessage.PlayerId) == 1)
                    {
                        mapId = map;
                        break;
                    }
                }

                Game game = GameManager.Instance.GetGame(mapId);

                switch (binsMessage.MessageStatus)
                {
                    case RubbishRemovalStatus.Ask:
                        if (!IsInsideGrid(game, binsMessage.RubbishGridX, binsMessage.RubbishGridY))
                        {
                            break;
                        }

                        GameObject rubbish = RegionObjectsRepository.Instance.GetRubbishForId(binsMessage.RubbishId);

                        rubbish.GridX = binsMessage.RubbishGridX;
                        rubbish.GridY = binsMessage.RubbishGridY;

                        RubbishBinsRepository.Instance.AddRubbishToBin(rubbish as Rubbish, binsMessage.MaterialTypeId);

                        game.Grid[rubbish.GridX][rubbish.GridY] = 0;

                        // Remove compares using Equals, so this new holder removes an entry only
                        // when RegionObjectHolder's equality matches on these values.
                        RegionObjectHolder toRemove = new RegionObjectHolder(rubbish.Id, rubbish.GridX, rubbish.GridY);

                        game.SimplifiedGameObjects.Remove(toRemove);

                        // When MinRubbishCount or fewer objects remain, UpdateRubbishCount new
                        // ones are generated and sent to the whole map before the Success reply.
                        if (game.SimplifiedGameObjects.Count <= Consts.MinRubbishCount)
                        {
                            RubbishMapUpdate(mapId, GameManager.Instance.GenerateRubbish(game, Consts.UpdateRubbishCount));
                        }

                        binsMessage.MessageStatus = RubbishRemovalStatus.Success;

                        StringWriter stringWriter = new StringWriter();
                        ser.Serialize(stringWriter, binsMessage);
                        string objString = stringWriter.ToString();
                        byte[] objBytes = Encoding.UTF8.GetBytes(objString);
                        byte[] payloadWithFlag = new byte[objBytes.Length + 1];
                        payloadWithFlag[0] = (byte)MessageFlag.Bins;
                        objBytes.CopyTo(payloadWithFlag, 1);

                        //broadcast the message to all other connected clients
                        foreach (PlayerStream player in mapPlayers[mapId])
                        {
                            Debug.Assert(player.Stream != null);
                            // The sender is skipped, as it is in the Failure branch.
                            if (player.Player.Id != binsMessage.PlayerId)
                            {
                                player.Stream.Write(payloadWithFlag, 0, payloadWithFlag.Length);
                            }
                        }
                        break;
                    case RubbishRemovalStatus.Failure:
                        if (!IsInsideGrid(game, binsMessage.RubbishGridX, binsMessage.RubbishGridY))
                        {
                            break;
                        }

                        // Restores the id in the cell, so a later move onto that cell can pick the
                        // rubbish up again.
                        game.Grid[binsMessage.RubbishGridX][binsMessage.RubbishGridY] = binsMessage.RubbishId;

                        //broadcast the message to all other connected clients
                        foreach (PlayerStream player in mapPlayers[mapId])
                        {
                            Debug.Assert(player.Stream != null);
                            if (player.Player.Id != binsMessage.PlayerId)
                            {
                                player.Stream.Write(payload.Buffer, 0, bytesRead);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Recycling Bins Status Update Error: " + ex.Message);
            }
        }

        private static bool IsInsideGrid(Game game, int x, int y)
        {
            // x indexes the outer list, the row, and y a cell within that row. Rows can differ in
            // length, so y is checked against row x itself.
            return x >= 0 && y >= 0 && x < game.Grid.Count && y < game.Grid[x].Count;
        }

        /// <summary>
        /// Sends the new rubbish holders as one RubbishUpdate message to every player on the map,
        /// sender included. The caller holds the lock, and the map id has to be present in
        /// mapPlayers.
        /// </summary>
        private void RubbishMapUpdate(int playerMapId, List<RegionObjectHolder> rubbishObjects)
        {
            XmlSerializer ser = new XmlSerializer(typeof(List<RegionObjectHolder>));
            StringWriter stringWriter = new StringWriter();
            ser.Serialize(stringWriter, rubbishObjects);
            string objString = stringWriter.ToString();
            byte[] objBytes = Encoding.UTF8.GetBytes(objString);
            byte[] payloadWithFlag = new byte[objBytes.Length + 1];
            payloadWithFlag[0] = (byte)MessageFlag.RubbishUpdate;
            objBytes.CopyTo(payloadWithFlag, 1);

            //broadcast the message to all connected clients
            foreach (PlayerStream player in mapPlayers[playerMapId])
            {
                Debug.Assert(player.Stream != null);
                player.Stream.Write(payloadWithFlag, 0, payloadWithFlag.Length);
            }
        }

        /// <summary>
        /// Writes a single Ping byte to every player GameManager knows. A write that fails with a
        /// reset or shutdown socket error, or on a disposed stream, marks that player as gone. Each
        /// gone player is removed from GameManager, its game and its map list. The remaining
        /// players on that map are sent an Unsubscribe carrying its id as text, the same form
        /// Unsubscribe parses.
        /// </summary>
        private void PingAllPlayers()
        {
            byte[] pingFlag = new byte[1];
            pingFlag[0] = (byte)MessageFlag.Ping;

            // Removals are collected here and done after the loop, so the collection being
            // enumerated isn't changed inside it.
            List<PlayerStream> playerForRemove = new List<PlayerStream>();
            foreach (int playerId in GameManager.Instance.Players.Keys)
            {
                PlayerStream ps = GameManager.Instance.Players[playerId];
                try
                {
                    ps.Stream.Write(pingFlag, 0, 1);
                }
                catch (IOException ex)
                {
                    SocketException socketException = ex.InnerException as SocketException;

                    if (socketException != null)
                    {
                        // Other socket errors, and IOExceptions with no socket cause, leave the
                        // player in place.
                        if (socketException.SocketErrorCode == SocketError.ConnectionReset || socketException.SocketErrorCode == SocketError.Shutdown)
                        {
                            playerForRemove.Add(ps);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    playerForRemove.Add(ps);
                }
            }

            foreach (PlayerStream psRm in playerForRemove)
            {
                Player p = psRm.Player;
                GameManager.Instance.Players.Remove(p.Id);

                Game g = GameManager.Instance.GetGame(p.MapId);
                if (g != null)
                    g.Players.Remove(p);

                if (mapPlayers.ContainsKey(p.MapId))
                {
                    mapPlayers[p.MapId].Remove(psRm);
                }

                //send all OTHER players to remove this player
                byte[] sendMsgId = Encoding.UTF8.GetBytes(p.Id.ToString());
                // For id 42 this is the Unsubscribe flag byte followed by the two bytes of "42".
                byte[] sendMsg = new byte[sendMsgId.Length + 1];
                sendMsg[0] = (byte)MessageFlag.Unsubscribe;
                sendMsgId.CopyTo(sendMsg, 1);
                // Except leaves out players also being removed in this pass, so no write goes to a
                // stream already found dead.
                foreach (PlayerStream pp in mapPlayers[p.MapId].Except(playerForRemove))
                {
                    try
                    {
                        pp.Stream.Write(sendMsg, 0, sendMsg.Length);
                    }
                    catch (IOException)
                    {
                        //this player has gone too: the end of its own connection drops it
                    }
                }
            }
        }
    }
}
