/*
 * Carries the map id and player id of a build quest update.
 */
namespace BusinessObjects
{
    public class BuildQuestUpdateHolder
    {
        public int MapId { get; set; }

        public int PlayerId { get; set; }
    }
}
