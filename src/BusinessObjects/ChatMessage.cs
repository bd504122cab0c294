/*
 * A chat message that carries only its sender's map id.
 */
namespace BusinessObjects
{
    public class ChatMessage
    {
        public int SenderMapId { get; set; }
    }
}
