/*
 * Which way the phone is held: Up when upright, Down when laid flat.
 */
namespace Assets.Lornetia.Scripts.Logic
{
    public enum DeviceOrientation
    {
        Undefined,
        Up,
        Down
    }
}
