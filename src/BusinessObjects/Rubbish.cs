/*
 * A kind of game object that adds no members of its own to GameObject.
 */
namespace BusinessObjects
{
    public class Rubbish : GameObject
    {
    }
}
