/*
 * Six axis directions plus None, valued 0 through 6 in listed order.
 */
using Plukit.Base;
namespace Dornenor.AutoTiling
{
    public enum Direction
    {
        Right,
        Left,
        Front,
        Back,
        Up,
        Down,
        None
    }
}
