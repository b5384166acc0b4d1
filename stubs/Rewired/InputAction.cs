// Stand-in for the input library's core: the actions a player's input is read through.
namespace Rewired
{
    /// <summary>A named intention of the player (Steer, Fire...), read as an axis or as a button.</summary>
    public class InputAction
    {
        public readonly int id;
        public readonly string name;

        public InputAction(int id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }
}
