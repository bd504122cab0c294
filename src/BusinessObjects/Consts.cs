namespace BusinessObjects
{
    public static class Consts
    {
        /// <summary>
        /// id and type of the unspecified material
        /// </summary>
        public const int UnSpecifiedBinId = 1;
        public const string UnSpecifiedBinType = "Unspecified";

        /// <summary>
        /// size of a map tile in pixels
        /// </summary>
        public const int MapTileWidth = 40;
        public const int MapTileHeight = 40;

        /// <summary>
        /// new rubbish is generated once a map holds this many or fewer
        /// </summary>
        public const int MinRubbishCount = 5;
        public const int UpdateRubbishCount = 10;
    }
}
