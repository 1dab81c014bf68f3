/*
 * The moves the duck calls out and the player reports; Pass is the rest phase of two-player mode,
 * None and Undefined mean no move.
 */
namespace Assets.Lornetia.Scripts.Logic
{
    public enum PlayersTask
    {
        None,
        SitUp,
        LayDown,
        ShakeIt,
        Blow,
        Touch,
        Pass,
        Undefined
    }
}
