using System.Collections.Generic;

namespace BusinessObjects
{
    public class Game
    {
        public Game()
        {
            Players = new List<Player>();
            Grid = new List<List<int>>();
            SimplifiedGameObjects = new List<RegionObjectHolder>();
        }

        public int MapId { get; set; }

        public List<Player> Players { get; set; }

        /// <summary>
        /// map rows, each cell holding a region object id, 0 for an empty cell
        /// </summary>
        public List<List<int>> Grid { get; set; }

        public List<RegionObjectHolder> SimplifiedGameObjects { get; set; }
    }
}
