namespace BusinessObjects
{
    public class Event
    {
        public int MapId { get; set; }

        /// <summary>
        /// the player that started the event
        /// </summary>
        public int PlayerId { get; set; }

        public bool IsSingleInitiated { get; set; }
    }
}
