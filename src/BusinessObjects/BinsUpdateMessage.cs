/*
 * Describes one rubbish removal: the player, the Ask, Success or Failure status, the rubbish id,
 * its grid cell and its material.
 */
namespace BusinessObjects
{
    public class BinsUpdateMessage
    {
        public int PlayerId { get; set; }

        public RubbishRemovalStatus MessageStatus { get; set; }

        public int RubbishId { get; set; }

        public int RubbishGridX { get; set; }

        public int RubbishGridY { get; set; }

        public int MaterialTypeId { get; set; }
    }
}
