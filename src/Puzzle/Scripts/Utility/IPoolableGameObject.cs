namespace Assets.Puzzle.Scripts.Utility
{
    /// <summary>
    /// A component of a pooled object: Init is called when the pool hands the object out, with the
    /// handle that stores it again, and Deinit when it is stored.
    /// </summary>
    public interface IPoolableGameObject
    {
        void Init(IStorable storable);
        void Deinit();
    }
}
