using System.Collections.Generic;

namespace BusinessObjects
{
    public class Player
    {
        public Player()
        {
            Connections = new List<int>();
        }

        public int Id { get; set; }

        public int MapId { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// ids of the players that accepted a challenge with this player
        /// </summary>
        public List<int> Connections { get; set; }
    }
}
