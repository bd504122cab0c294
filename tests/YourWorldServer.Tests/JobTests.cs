/*
 * End-to-end tests of the running server through the shared ServerFixture. Each test connects
 * Client objects over TCP, sends flagged messages, and checks both what the other clients receive
 * and the state of GameManager and the repositories. Join takes a map id and player ids and
 * returns one subscribed client per player, and each test uses map ids of its own so games don't
 * mix. The tests treat an IOException from a timed Receive as meaning no message arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BusinessObjects;
using Xunit;

namespace YourWorldServer.Tests
{
    /// <summary>
    /// one test a job of the server, over TCP as a client uses it; each test has a map of its own
    /// </summary>
    [Collection("server")]
    public class JobTests
    {
        private ServerFixture server;

        /// <summary>
        /// xUnit passes in the ServerFixture shared by the server collection.
        /// </summary>
        public JobTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void Policy_request_gets_the_access_policy_for_the_socket_port_and_the_connection_closed()
        {
            // Both connections are open before either one sends, so a second client waiting on the
            // policy port must be served as well.
            using (TcpClient client = new TcpClient("localhost", 943))
            using (TcpClient waiting = new TcpClient("localhost", 943))
            {
                foreach (TcpClient each in new[] { client, waiting })
                {
                    byte[] request = Encoding.UTF8.GetBytes("<policy-file-request/>");
                    each.GetStream().Write(request, 0, request.Length);
                    // ReadToEnd returns only once the server closes the connection; the 5 second
                    // timeout makes a connection left open fail the test instead of hanging it.
                    each.GetStream().ReadTimeout = 5000;
                    string policy = new StreamReader(each.GetStream()).ReadToEnd();

                    Assert.Contains("<socket-resource port=\"4531\" protocol=\"tcp\" />", policy);
                }
            }
        }

        [Fact]
        public void Repositories_load_region_objects_rubbish_and_bins_of_the_real_materials()
        {
            Assert.Equal(new[] { 11, 12, 13 }, RegionObjectsRepository.Instance.RegionObjects.Keys.OrderBy(id => id));
            Assert.Equal(new[] { 11, 12 }, RegionObjectsRepository.Instance.RubbishIds.OrderBy(id => id));
            Assert.Equal(new[] { 2, 3 }, RubbishBinsRepository.Instance.MapBinsCollection.Select(bin => bin.MaterialId).OrderBy(id => id));

            // a service that can't be reached leaves the bins empty, and the program goes on
            RubbishBinsRepository.ServiceUrl = "http://localhost:4534/GreenWorldEntities.svc/";
            // The unreachable url is set only around construction and restored before Initialize
            // runs, so nothing created afterwards picks it up.
            RubbishBinsRepository unreachable = new RubbishBinsRepository();
            RubbishBinsRepository.ServiceUrl = ServerFixture.ServiceUrl;
            unreachable.Initialize();
            // The half-second wait gives a background load time to fail before the bins are
            // checked.
            Thread.Sleep(500);
            Assert.Empty(unreachable.MapBinsCollection);
        }

        [Fact]
        public void Subscribe_sends_the_game_and_tells_the_other_players()
        {
            Client first = server.Connect();
            // The Subscribe body is the Player, and the answer is the whole Game of map 1.
            first.Send(MessageFlag.Subscribe, new Player() { Id = 101, MapId = 1 });
            Game game = first.Receive<Game>(MessageFlag.Game);

            Assert.Equal(new[] { 101 }, game.Players.Select(p => p.Id));
            // Map 1 is 4 rows of 6 cells, and a newly loaded map holds Consts.UpdateRubbishCount
            // (10) rubbish objects placed by GenerateRubbish.
            Assert.Equal(4, game.Grid.Count);
            Assert.All(game.Grid, row => Assert.Equal(6, row.Count));
            List<int> rubbish = game.Grid.SelectMany(row => row).Where(id => id != 0).ToList();
            Assert.Equal(Consts.UpdateRubbishCount, rubbish.Count);
            Assert.All(rubbish, id => Assert.Contains(id, RegionObjectsRepository.Instance.RubbishIds));

            Client second = server.Connect();
            second.Send(MessageFlag.Subscribe, new Player() { Id = 102, MapId = 1 });

            // The newcomer's game lists it first, ahead of 101, and the player already on the map
            // is sent a Subscribe carrying the newcomer.
            Assert.Equal(new[] { 102, 101 }, second.Receive<Game>(MessageFlag.Game).Players.Select(p => p.Id));
            Assert.Equal(102, first.Receive<Player>(MessageFlag.Subscribe).Id);
        }

        [Fact]
        public void Subscribe_malformed_or_to_a_map_the_service_lacks_gets_no_game_and_the_server_goes_on()
        {
            // A truncated Player body from one connection must not stop the server from serving
            // the others.
            server.Connect().Send(MessageFlag.Subscribe, "<Player><Id>x</Id>");
            Client client = server.Connect();
            // Map 99 is not in the data file, so its load fails and no Game is sent within the
            // second.
            client.Send(MessageFlag.Subscribe, new Player() { Id = 1001, MapId = 99 });

            Assert.Throws<IOException>(() => client.Receive(1000));
            client.Close(false);
            // A later join to map 10 still works, which shows the server went on after both
            // failures.
            Assert.Single(server.Join(10, 1002));
        }

        [Fact]
        public void Move_is_sent_to_the_map_and_carries_the_rubbish_it_picks_up()
        {
            Client[] players = server.Join(2, 201, 202);
            Game game = GameManager.Instance.GetGame(2);
            RegionObjectHolder rubbish = game.SimplifiedGameObjects[0];
            // The pixel position lies inside the rubbish's tile: X counts columns (GridY) and Y
            // counts rows from the bottom. For example, on a 4-row grid, row 0 column 2 gives X =
            // 2*40+1 = 81 and Y = (4-1-0)*40+1 = 121; the +1 keeps the point off the tile's edge.
            MoveMessage move = new MoveMessage()
            {
                PlayerId = 201,
                X = rubbish.GridY * Consts.MapTileWidth + 1,
                Y = (game.Grid.Count - 1 - rubbish.GridX) * Consts.MapTileHeight + 1
            };

            players[0].Send(MessageFlag.Move, move);

            // Every player on the map, the mover included, gets the Move with the picked-up
            // rubbish as its payload.
            foreach (Client player in players)
            {
                GameObject pickedUp = player.Receive<MoveMessage>(MessageFlag.Move).Payload;
                Assert.Equal(new RegionObjectHolder(rubbish.Id, rubbish.GridX, rubbish.GridY), new RegionObjectHolder(pickedUp.Id, pickedUp.GridX, pickedUp.GridY));
            }
            Assert.Equal(0, game.Grid[rubbish.GridX][rubbish.GridY]);

            // Moving onto the now empty cell again picks up nothing, so the payload is null.
            players[0].Send(MessageFlag.Move, move);
            Assert.Null(players[0].Receive<MoveMessage>(MessageFlag.Move).Payload);
        }

        [Fact]
        public void Bins_ask_sorts_the_rubbish_renews_it_when_low_and_failure_puts_it_back()
        {
            Client[] players = server.Join(3, 301, 302);
            Game game = GameManager.Instance.GetGame(3);
            // Copied so that the first ten holders stay fixed while the game's own list changes.
            List<RegionObjectHolder> rubbish = game.SimplifiedGameObjects.ToList();

            // Asks for 10 - 5 = 5 rubbish objects one at a time, bringing the map from 10 down to
            // 5.
            for (int i = 0; i < Consts.UpdateRubbishCount - Consts.MinRubbishCount; i++)
            {
                RegionObjectHolder holder = rubbish[i];
                int materialId = RegionObjectsRepository.Instance.GetRegionObject(holder.Id).MaterialTypeId;
                // Each Ask names the rubbish's own material, looked up in the repository.
                players[0].Send(MessageFlag.Bins, Ask(holder, RubbishRemovalStatus.Ask, materialId));

                // the Ask that leaves MinRubbishCount renews the rubbish, maybe on the cell just emptied
                bool renews = i == Consts.UpdateRubbishCount - Consts.MinRubbishCount - 1;
                if (renews)
                {
                    // Both players get a RubbishUpdate whose list holds UpdateRubbishCount (10)
                    // holders.
                    foreach (Client player in players)
                        Assert.Equal(Consts.UpdateRubbishCount, player.Receive<List<RegionObjectHolder>>(MessageFlag.RubbishUpdate).Count);
                }
                Assert.Equal(RubbishRemovalStatus.Success, players[1].Receive<BinsUpdateMessage>(MessageFlag.Bins).MessageStatus);

                // The removed rubbish ends up in the bin of its material in the shared repository.
                Assert.Contains(RubbishBinsRepository.Instance.MapBinsCollection.Single(bin => bin.MaterialId == materialId).ContentItems, item => item.Id == holder.Id);
                if (!renews)
                {
                    // Because holders compare by id and cell, DoesNotContain finds the removed
                    // holder even though the game's list holds other instances.
                    Assert.DoesNotContain(holder, game.SimplifiedGameObjects);
                    Assert.Equal(0, game.Grid[holder.GridX][holder.GridY]);
                }
            }

            // A Failure for the first removed rubbish is passed to the other player and puts its
            // id back on its old cell.
            players[0].Send(MessageFlag.Bins, Ask(rubbish[0], RubbishRemovalStatus.Failure, 0));
            Assert.Equal(RubbishRemovalStatus.Failure, players[1].Receive<BinsUpdateMessage>(MessageFlag.Bins).MessageStatus);
            Assert.Equal(rubbish[0].Id, game.Grid[rubbish[0].GridX][rubbish[0].GridY]);
            // The asker got no Bins message for any of its Asks; had one been sent, this Receive
            // would return it instead of timing out.
            Assert.Throws<IOException>(() => players[0].Receive(500));
        }

        /// <summary>
        /// Builds a Bins message from player 301 for the holder's id and cell.
        /// </summary>
        private static BinsUpdateMessage Ask(RegionObjectHolder holder, RubbishRemovalStatus status, int materialId)
        {
            return new BinsUpdateMessage() { PlayerId = 301, MessageStatus = status, RubbishId = holder.Id, RubbishGridX = holder.GridX, RubbishGridY = holder.GridY, MaterialTypeId = materialId };
        }

        [Fact]
        public void Unsubscribe_or_a_closed_connection_tells_the_others_and_takes_the_player_out_of_the_game()
        {
            Client[] players = server.Join(4, 401, 402);

            // The Unsubscribe body is the player id as text, and the same text is passed on to the
            // others.
            players[1].Send(MessageFlag.Unsubscribe, "402");

            // Receive with no type gives the raw flag byte and the body text.
            Assert.Equal(Tuple.Create((byte)MessageFlag.Unsubscribe, "402"), players[0].Receive());
            Assert.Equal(new[] { 401 }, GameManager.Instance.GetGame(4).Players.Select(p => p.Id));

            // a closed connection, then a reset one
            players = server.Join(11, 1101, 1102, 1103);
            // A plain close and then a reset must each reach the remaining player as an
            // Unsubscribe.
            players[1].Close(false);
            // Pings may arrive while the server notices the closed connection, so they are
            // skipped.
            Assert.Equal(Tuple.Create((byte)MessageFlag.Unsubscribe, "1102"), ReceiveButPings(players[0]));
            players[2].Close(true);
            Assert.Equal(Tuple.Create((byte)MessageFlag.Unsubscribe, "1103"), ReceiveButPings(players[0]));
            Assert.Equal(new[] { 1101 }, GameManager.Instance.GetGame(11).Players.Select(p => p.Id));
            // GameManager's stream registry keeps only 1101 of this test's ids.
            Assert.Equal(new[] { 1101 }, GameManager.Instance.Players.Keys.Where(id => id > 1100));
        }

        private static Tuple<byte, string> ReceiveButPings(Client client)
        {
            Tuple<byte, string> message;
            // Loops past every Ping and returns the first other message.
            while ((message = client.Receive()).Item1 == (byte)MessageFlag.Ping) { }
            return message;
        }

        [Fact]
        public void Chat_reaches_everyone_on_the_senders_map_only()
        {
            Client[] players = server.Join(5, 501, 502);
            Client elsewhere = server.Join(6, 601)[0];

            // The sender, being on map 5, gets its own chat back as well.
            players[0].Send(MessageFlag.Communicate, new ChatMessage() { SenderMapId = 5 });

            foreach (Client player in players)
                Assert.Equal(5, player.Receive<ChatMessage>(MessageFlag.Communicate).SenderMapId);
            // The player on map 6 gets nothing within 500 ms.
            Assert.Throws<IOException>(() => elsewhere.Receive(500));
        }

        [Fact]
        public void Challenge_request_reaches_its_target_and_the_response_connects_both()
        {
            Client[] players = server.Join(7, 701, 702, 703);
            PlayerConnectionMessage challenge = new PlayerConnectionMessage() { SenderId = 701, TargetId = 702 };

            players[0].Send(MessageFlag.ChallengeRequest, challenge);
            Assert.Equal(701, players[1].Receive<PlayerConnectionMessage>(MessageFlag.ChallengeRequest).SenderId);

            // The target answers with the same message, and the response goes back to the sender,
            // 701.
            players[1].Send(MessageFlag.ChallengeResponse, challenge);
            Assert.Equal(702, players[0].Receive<PlayerConnectionMessage>(MessageFlag.ChallengeResponse).TargetId);

            // After the response, each player lists the other in Connections.
            Assert.Contains(702, GameManager.Instance.GetPlayer(701).Connections);
            Assert.Contains(701, GameManager.Instance.GetPlayer(702).Connections);

            // a response naming a target who is not there still reaches its sender, and connects nobody
            players[1].Send(MessageFlag.ChallengeResponse, new PlayerConnectionMessage() { SenderId = 701, TargetId = 799 });
            Assert.Equal(799, players[0].Receive<PlayerConnectionMessage>(MessageFlag.ChallengeResponse).TargetId);
            Assert.DoesNotContain(799, GameManager.Instance.GetPlayer(701).Connections);
            // The third player was sent none of these messages.
            Assert.Throws<IOException>(() => players[2].Receive(500));
        }

        [Fact]
        public void Events_ask_the_others_to_join_or_support_and_their_feedback_reaches_the_initiator()
        {
            Client[] players = server.Join(8, 801, 802, 803);
            // Connects 801 and 802 through a challenge first, so 802 is the initiator's partner.
            PlayerConnectionMessage challenge = new PlayerConnectionMessage() { SenderId = 801, TargetId = 802 };
            players[0].Send(MessageFlag.ChallengeRequest, challenge);
            players[1].Receive<PlayerConnectionMessage>(MessageFlag.ChallengeRequest);
            players[1].Send(MessageFlag.ChallengeResponse, challenge);
            players[0].Receive<PlayerConnectionMessage>(MessageFlag.ChallengeResponse);

            // an event or a feedback naming an initiator who is not there reaches nobody
            players[1].Send(MessageFlag.Event, new Event() { MapId = 8, PlayerId = 899 });
            // The pauses let the server handle each message naming the absent initiator 899 before
            // the real event is sent.
            Thread.Sleep(200);
            players[1].Send(MessageFlag.EventFeedBack, new EventFeedback() { GameEvent = new Event() { MapId = 8, PlayerId = 899 } });
            Thread.Sleep(200);

            Event gameEvent = new Event() { MapId = 8, PlayerId = 801 };
            players[0].Send(MessageFlag.Event, gameEvent);
            // With IsSingleInitiated false, the partner 802 is asked to join and the unconnected
            // 803 to support, both flagged with MessagesIds values rather than MessageFlag.
            players[1].Receive<Event>(MessagesIds.JoinEvent);
            players[2].Receive<Event>(MessagesIds.SupportRequest);

            // A single-initiated event asks both other players for support, the partner included.
            gameEvent.IsSingleInitiated = true;
            players[0].Send(MessageFlag.Event, gameEvent);
            players[1].Receive<Event>(MessagesIds.SupportRequest);
            players[2].Receive<Event>(MessagesIds.SupportRequest);

            players[1].Send(MessageFlag.EventFeedBack, new EventFeedback() { GameEvent = gameEvent });
            // Feedback and quiz results both go back to the initiator named in the event, 801.
            Assert.Equal(801, players[0].Receive<EventFeedback>(MessageFlag.EventFeedBack).GameEvent.PlayerId);
            players[2].Send(MessageFlag.QuizResult, new EventFeedback() { GameEvent = gameEvent });
            Assert.Equal(801, players[0].Receive<EventFeedback>(MessageFlag.QuizResult).GameEvent.PlayerId);
        }

        [Fact]
        public void Build_quest_update_reaches_the_other_players_on_the_map()
        {
            Client[] players = server.Join(9, 901, 902);

            players[1].Send(MessageFlag.BuildQuestUpdate, new BuildQuestUpdateHolder() { MapId = 9, PlayerId = 902 });

            Assert.Equal(902, players[0].Receive<BuildQuestUpdateHolder>(MessageFlag.BuildQuestUpdate).PlayerId);
            // The sender, 902, gets nothing back; only 901 receives the update.
            Assert.Throws<IOException>(() => players[1].Receive(500));
        }
    }
}
