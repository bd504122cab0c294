/*
 * A challenge message that names the challenging player and the challenged one.
 */
namespace BusinessObjects
{
    public class PlayerConnectionMessage
    {
        public int SenderId { get; set; }

        public int TargetId { get; set; }
    }
}
