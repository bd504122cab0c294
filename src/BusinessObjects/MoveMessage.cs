namespace BusinessObjects
{
    public class MoveMessage
    {
        public int PlayerId { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// the rubbish picked up on the new position, if any
        /// </summary>
        public GameObject Payload { get; set; }
    }
}
