/*
 * Routes game-event messages between players who share a map. Each incoming frame is a message-id
 * byte followed by UTF-8 XML. The public handlers skip that byte, deserialize the XML and look up
 * the map or player through GameManager. They then either relay the received frame unchanged or,
 * in StartAnEvent, build new frames through the two private senders. The initiator's Connections
 * list is filled by PalyersCommunicator when a connection is accepted, and it decides which
 * request each player gets.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Text;
using System.IO;
using BusinessObjects;
using System.Diagnostics;
using System.Xml.Serialization;

namespace YourWorldServer
{
    public class EventsManager
    {
        #region Singleton
        /// <summary>
        /// Created on the first read of Instance and reused after that; the private constructor
        /// prevents other copies.
        /// </summary>
        private static EventsManager instance;

        private EventsManager() { }

        public static EventsManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new EventsManager();
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// this method sent from the initiator of an event
        /// </summary>
        public void StartAnEvent(Payload payload, int bytesRead)
        {
            // Byte 0 is the message id, so the XML starts at index 1 and runs bytesRead - 1 bytes;
            // for bytesRead = 50 that is 49 bytes of XML.
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(Event));
            var reader = new StringReader(xmlString);
            var gameEvent = serializer.Deserialize(reader) as Event;

            Game map = GameManager.Instance.GetGame(gameEvent.MapId);

            // FirstOrDefault gives null when the event's PlayerId is not on this map, and the
            // return below then sends nothing.
            Player initiator = map.Players.Where(x => x.Id == gameEvent.PlayerId).FirstOrDefault();
            Debug.Assert(initiator != null, "There is no player with Id - " + gameEvent.PlayerId);
            if (initiator == null)
                return;

            // Every player other than the initiator gets exactly one request. It is a join request
            // only when the player is in the initiator's Connections and IsSingleInitiated is
            // false; otherwise it is a support request.
            foreach (Player player in map.Players)
            {
                if (player.Id == gameEvent.PlayerId) // player is the one that started the event so don't send to them anything
                {
                }
                else if (!initiator.Connections.Contains(player.Id))
                {
                    // send suggestion message dialog
                    SendSupportEventRequest(gameEvent, player.Id);
                }
                else if (gameEvent.IsSingleInitiated)
                {
                    // send suggestion message dialog
                    SendSupportEventRequest(gameEvent, player.Id);
                }
                else
                {
                    SendJoinEventRequest(gameEvent, player.Id);
                }
            }
        }

        /// <summary>
        /// receive the feedback from the supporting player, and send it back to the initiator
        /// </summary>
        public void ReceiveEventFeedBack(Payload payload, int bytesRead)
        {
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(EventFeedback));
            var reader = new StringReader(xmlString);
            var feedback = serializer.Deserialize(reader) as EventFeedback;

            // The event's PlayerId is its initiator, so the feedback goes back to whoever started
            // the event.
            int playerId = feedback.GameEvent.PlayerId;

            Stream playerChannel = GameManager.Instance.GetPlayerCommunicationChannel(playerId);
            // The frame is forwarded whole, id byte included; a player with no channel gets
            // nothing.
            if (playerChannel != null)
                playerChannel.Write(payload.Buffer, 0, bytesRead);
        }

        /// <summary>
        /// broadcast the build quest update to the quest players in the same map
        /// </summary>
        public void BuildQuestUpdate(Payload payload, int bytesRead)
        {
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(BuildQuestUpdateHolder));
            var reader = new StringReader(xmlString);
            var bquHolder = serializer.Deserialize(reader) as BuildQuestUpdateHolder;

            Game map = GameManager.Instance.GetGame(bquHolder.MapId);
            Debug.Assert(map != null, "There is no map with Id - " + bquHolder.MapId);

            foreach (Player player in map.Players)
            {
                // The sender already has the update, so only the other players on the map receive
                // the frame.
                if (player.Id == bquHolder.PlayerId)
                    continue;

                Stream playerChannel = GameManager.Instance.GetPlayerCommunicationChannel(player.Id);
                playerChannel.Write(payload.Buffer, 0, bytesRead);
            }
        }


        #region Private methods

        /// <summary>
        /// send share event request to a player
        /// </summary>
        private void SendSupportEventRequest(Event gameEvent, int playerId)
        {
            var serializer = new XmlSerializer(typeof(Event));

            var objWriter = new StringWriter();
            serializer.Serialize(objWriter, gameEvent);
            var xmlString = objWriter.ToString();                

            byte[] xmlStringData = Encoding.UTF8.GetBytes(xmlString);
            // One extra byte in front holds the message id; a 120-byte XML body gives a 121-byte
            // frame with the body copied from index 1.
            byte[] buf = new byte[xmlStringData.Length + 1];
            buf[0] = (byte)MessagesIds.SupportRequest;
            xmlStringData.CopyTo(buf, 1);

            Stream playerChannel = GameManager.Instance.GetPlayerCommunicationChannel(playerId);
            playerChannel.Write(buf, 0, buf.Length);

        }


        /// <summary>
        /// Builds the same frame as SendSupportEventRequest but with the JoinEvent id, so the
        /// client tells the two requests apart by the first byte alone.
        /// </summary>
        private void SendJoinEventRequest(Event gameEvent, int playerId)
        {
            var serializer = new XmlSerializer(typeof(Event));

            var objWriter = new StringWriter();
            serializer.Serialize(objWriter, gameEvent);
            var xmlString = objWriter.ToString();

            byte[] xmlStringData = Encoding.UTF8.GetBytes(xmlString);
            byte[] buf = new byte[xmlStringData.Length + 1];
            buf[0] = (byte)MessagesIds.JoinEvent;
            xmlStringData.CopyTo(buf, 1);

            Stream playerChannel = GameManager.Instance.GetPlayerCommunicationChannel(playerId);
            playerChannel.Write(buf, 0, buf.Length);
        }
        #endregion
    }
}
