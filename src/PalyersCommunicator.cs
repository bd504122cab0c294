/*
 * Relays player-to-player messages. Chat goes to everyone on the sender's map, and connection
 * requests and responses pass between two players. Each handler decodes the XML after the leading
 * id byte only to find recipients, then writes the received frame unchanged to their streams. An
 * accepted response also links the two players by adding each one's id to the other's Connections,
 * which EventsManager later reads to choose between join and support requests.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Text;
using System.IO;
using BusinessObjects;
using System.Diagnostics;
using System.Xml.Serialization;

namespace YourWorldServer
{
    public class PalyersCommunicator
    {
        #region Singleton

        private static PalyersCommunicator instance;

        private PalyersCommunicator() { }

        public static PalyersCommunicator Instance
        {
            get
            {
                if (instance == null)
                    instance = new PalyersCommunicator();
                return instance;
            }
        }

        #endregion

        /// <summary>
        /// chat message received from a client, send the message to all players in the sender map
        /// </summary>
        public void ChatMessageReceived(Payload payload, int bytesRead)
        {
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(ChatMessage));
            var reader = new StringReader(xmlString);
            var chat = serializer.Deserialize(reader) as ChatMessage;

            Game map = GameManager.Instance.GetGame(chat.SenderMapId);
            Debug.Assert(map != null);

            // The sender is not skipped, so it receives its own chat message back along with
            // everyone else on the map.
            foreach (Player player in map.Players)
            {
                Stream st = GameManager.Instance.GetPlayerCommunicationChannel(player.Id);
                st.Write(payload.Buffer, 0, bytesRead);
            }
        }


        /// <summary>
        /// redirect the request message from sender to target
        /// </summary>
        public void PlayerConnectionRequest(Payload payload, int bytesRead)
        {
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(PlayerConnectionMessage));
            var reader = new StringReader(xmlString);
            var request = serializer.Deserialize(reader) as PlayerConnectionMessage;

            // Nothing is stored at this stage; the players are linked only when a response
            // arrives.
            Stream target = GameManager.Instance.GetPlayerCommunicationChannel(request.TargetId);
            Debug.Assert(target != null);

            if (target != null)
                target.Write(payload.Buffer, 0, bytesRead);
        }

        /// <summary>
        /// request was accepted, update the players connection list, and send the response to the sender
        /// </summary>
        public void PlayerConnectionResponse(Payload payload, int bytesRead)
        {
            string xmlString = Encoding.UTF8.GetString(payload.Buffer, 1, bytesRead - 1);

            var serializer = new XmlSerializer(typeof(PlayerConnectionMessage));
            var reader = new StringReader(xmlString);
            var response = serializer.Deserialize(reader) as PlayerConnectionMessage;

            Player sender = GameManager.Instance.GetPlayer(response.SenderId);
            Player target = GameManager.Instance.GetPlayer(response.TargetId);

            // Both players must be found for the link to be recorded in both directions. If either
            // lookup fails, neither list changes, but the response is still forwarded below.
            if (sender != null && target != null)
            {
                sender.Connections.Add(response.TargetId);
                target.Connections.Add(response.SenderId);
            }
            
            // The response goes back to the original requester, not to the player who answered.
            Stream senderChannel = GameManager.Instance.GetPlayerCommunicationChannel(response.SenderId);
            Debug.Assert(senderChannel != null);
            if (senderChannel != null)
                senderChannel.Write(payload.Buffer, 0, bytesRead);
        }    
    }
}
