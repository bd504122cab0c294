/*
 * Wraps the Event that a player answers with feedback or a quiz result.
 */
namespace BusinessObjects
{
    public class EventFeedback
    {
        public Event GameEvent { get; set; }
    }
}
