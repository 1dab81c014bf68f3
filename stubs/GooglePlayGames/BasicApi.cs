// Stand-in for the sign-in service's basic API types (GooglePlayGames.BasicApi): its client
// configuration, data source and achievement. Only the members the game's scripts call.
namespace GooglePlayGames.BasicApi
{
    public enum DataSource
    {
        ReadCacheOrNetwork,
        ReadNetworkOnly
    }

    public class Achievement
    {
        internal Achievement(string id, bool isUnlocked)
        {
            Id = id;
            IsUnlocked = isUnlocked;
        }

        public string Id { get; private set; }
        public bool IsUnlocked { get; private set; }
    }

    public class PlayGamesClientConfiguration
    {
        private PlayGamesClientConfiguration()
        {
        }

        public class Builder
        {
            public Builder EnableSavedGames()
            {
                return this;
            }

            public PlayGamesClientConfiguration Build()
            {
                return new PlayGamesClientConfiguration();
            }
        }
    }
}
