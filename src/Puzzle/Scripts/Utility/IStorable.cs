namespace Assets.Puzzle.Scripts.Utility
{
    /// <summary>
    /// A pooled instance that can put itself back into its pool.
    /// </summary>
    public interface IStorable
    {
        void Store();
    }
}
