// Stand-in for the sign-in service's saved games (GooglePlayGames.BasicApi.SavedGame): bytes
// stored per saved-game name in memory for the run, for the signed-in player. Callbacks are
// called at once. Only the members the game's scripts call.
using System;
using System.Collections.Generic;

namespace GooglePlayGames.BasicApi.SavedGame
{
    public enum SavedGameRequestStatus
    {
        Success,
        AuthenticationError,
        BadInputError
    }

    public enum ConflictResolutionStrategy
    {
        UseOriginal,
        UseUnmerged
    }

    public interface ISavedGameMetadata
    {
        string Filename { get; }
    }

    public struct SavedGameMetadataUpdate
    {
        public class Builder
        {
            public SavedGameMetadataUpdate Build()
            {
                return new SavedGameMetadataUpdate();
            }
        }
    }

    public interface ISavedGameClient
    {
        void OpenWithAutomaticConflictResolution(string filename, DataSource source,
            ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> callback);

        void ReadBinaryData(ISavedGameMetadata metadata, Action<SavedGameRequestStatus, byte[]> completedCallback);

        void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData,
            Action<SavedGameRequestStatus, ISavedGameMetadata> callback);
    }

    internal class SavedGameMetadata : ISavedGameMetadata
    {
        public SavedGameMetadata(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; private set; }
    }

    internal class SavedGameClient : ISavedGameClient
    {
        private readonly PlayGamesPlatform _platform;
        private readonly Dictionary<string, byte[]> _data = new Dictionary<string, byte[]>();

        public SavedGameClient(PlayGamesPlatform platform)
        {
            _platform = platform;
        }

        /// <summary>
        /// The data source and conflict strategy are ignored: there is one in-memory copy per name,
        /// so no conflict can arise.
        /// </summary>
        public void OpenWithAutomaticConflictResolution(string filename, DataSource source,
            ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> callback)
        {
            var status = Check(filename);
            callback(status, status == SavedGameRequestStatus.Success ? new SavedGameMetadata(filename) : null);
        }

        public void ReadBinaryData(ISavedGameMetadata metadata, Action<SavedGameRequestStatus, byte[]> completedCallback)
        {
            var status = Check(metadata == null ? null : metadata.Filename);
            if (status != SavedGameRequestStatus.Success)
            {
                completedCallback(status, null);
                return;
            }
            byte[] bytes;
            completedCallback(status, _data.TryGetValue(metadata.Filename, out bytes) ? (byte[]) bytes.Clone() : new byte[0]);
        }

        /// <summary>
        /// The metadata update is ignored and only the bytes are kept; the service would also store
        /// the update's description and played time.
        /// </summary>
        public void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData,
            Action<SavedGameRequestStatus, ISavedGameMetadata> callback)
        {
            var status = Check(metadata == null ? null : metadata.Filename);
            if (status == SavedGameRequestStatus.Success && updatedBinaryData == null)
            {
                status = SavedGameRequestStatus.BadInputError;
            }
            if (status == SavedGameRequestStatus.Success)
            {
                _data[metadata.Filename] = (byte[]) updatedBinaryData.Clone();
            }
            callback(status, status == SavedGameRequestStatus.Success ? metadata : null);
        }

        private SavedGameRequestStatus Check(string filename)
        {
            if (!_platform.IsAuthenticated())
            {
                return SavedGameRequestStatus.AuthenticationError;
            }
            return string.IsNullOrEmpty(filename) ? SavedGameRequestStatus.BadInputError : SavedGameRequestStatus.Success;
        }
    }
}
