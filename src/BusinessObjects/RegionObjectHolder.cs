/*
 * Holds a region object id with its grid cell. The overrides make two holders equal exactly when
 * their id, GridX and GridY all match.
 */
namespace BusinessObjects
{
    /// <summary>
    /// a region object placed on a cell of the game grid
    /// </summary>
    public class RegionObjectHolder
    {
        public RegionObjectHolder() { }

        public RegionObjectHolder(int id, int gridX, int gridY)
        {
            Id = id;
            GridX = gridX;
            GridY = gridY;
        }

        public int Id { get; set; }

        public int GridX { get; set; }

        public int GridY { get; set; }

        public override bool Equals(object obj)
        {
            RegionObjectHolder other = obj as RegionObjectHolder;
            return other != null && other.Id == Id && other.GridX == GridX && other.GridY == GridY;
        }

        public override int GetHashCode()
        {
            // Precedence gives ((Id*397)^GridX)*397^GridY; for example, id 13 at (0,0) hashes to
            // 13*397*397 = 2048917.
            return (Id * 397 ^ GridX) * 397 ^ GridY;
        }
    }
}
