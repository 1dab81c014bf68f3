/*
 * Keeps one player's record (id, name, device, version bytes, timestamps), their best score per
 * difficulty level and their game statistics, and stores them through Unity's JsonUtility.
 * Highscores and statistics live in fields JsonUtility skips, so ToJson packs them into byte-array
 * fields before serializing and FromJson rebuilds them afterwards. Users are only built by New or
 * FromJson, which are the only places those collections get created. UserManager keeps the single
 * active user in static state: it loads it from StaticData.UserDataFilePath on first access,
 * writes it back encrypted in SaveData, and replaces it in Reset, Merge and UseUser.
 */
using System;
using System.Collections.Generic;
using Assets.Lornetia.Scripts.Logic;
using Assets.Utilities.Data;
using Assets.Utilities.Types.Encoded;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Data {
    [Serializable]
    public class User {
        /// <summary>
        /// Marks a user not bound to a chosen id: SaveData writes such a user to the shared file,
        /// and UseUser ignores a switch to it.
        /// </summary>
        public const string DefaultUserId = "anyone";

        /// <summary>
        /// Compared byte by byte in Update; UserManager fills it with UserVersion.
        /// </summary>
        [SerializeField] private byte[] _version;
        [SerializeField] private long _creationTimeStamp;
        /// <summary>
        /// Ticks of DateTime.Now; New sets it to 0 and only UpdateHighscore raises it, and Merge
        /// uses it to decide which copy is newer.
        /// </summary>
        [SerializeField] private long _lastChangeTimeStamp;
    
        [SerializeField] private string _id;
        [SerializeField] private string _name;
        [SerializeField] private string _deviceId;
    
        /// <summary>
        /// Serialized mirror of the highscores and statistics, refreshed only inside ToJson and
        /// read back only in FromJson.
        /// </summary>
        [SerializeField] private byte[] _highscoresPacked;
        [SerializeField] private byte[] _gameStatisticsPacked;
        [SerializeField] private byte[] _adsState;
    
        /// <summary>
        /// Private and without [SerializeField], so JsonUtility skips these three; they must be
        /// rebuilt after every load.
        /// </summary>
        private Dictionary<EncodedInt, EncodedInt> _highscores;
        /// <summary>
        /// Each entry is a two-element array: [0] the level, [1] its score.
        /// </summary>
        private List<EncodedInt[]> _highscoreChanges;
        private GameStatistics _gameStatistics;

        private User() {}

        public byte[] Version => _version;
        public long CreationTimeStamp => _creationTimeStamp;
        public long LastChangeTimeStamp => _lastChangeTimeStamp;
        
        public string Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        
        public bool CreatedOnThisDevice => _deviceId == SystemInfo.deviceUniqueIdentifier;

        public bool HasChanges => _highscoreChanges.Count > 0;

        /// <summary>
        /// Copies the list into an array, but the inner level/score arrays are the same instances
        /// as in the list.
        /// </summary>
        public EncodedInt[][] GetChangedDifficultyLevels => _highscoreChanges.ToArray();

        public GameStatistics Statistics => _gameStatistics;

        public EncodedInt AdsState {
            // A missing buffer is replaced by 8 zero bytes and kept, so later reads decode the
            // same bytes.
            get => EncodedInt.FromByteArray(_adsState ?? (_adsState = new byte[8]));
            set => _adsState = EncodedInt.ToByteArray(value);
        }

        public void ClearChanges() => _highscoreChanges.Clear();

        /// <summary>
        /// Stores the score only if the level has no entry yet or the stored Value is lower; an
        /// equal score is rejected. Example: stored 120, new 150 → stored, change recorded,
        /// timestamp updated, returns true; new 120 → returns false and nothing changes.
        /// </summary>
        public bool UpdateHighscore(EncodedInt difficultyLevel, EncodedInt score) {
            if (!_highscores.ContainsKey(difficultyLevel) || _highscores[difficultyLevel].Value < score.Value) {
                _highscores[difficultyLevel] = score;
                // Keeps at most one pending change per level here by overwriting the score of an
                // existing entry.
                var change = _highscoreChanges.Find(entry => entry[0] == difficultyLevel);
                if (change == null) {
                    _highscoreChanges.Add(new[] { difficultyLevel, score });
                }
                else {
                    change[1] = score;
                }
                _lastChangeTimeStamp = DateTime.Now.Ticks;
                return true;
            }
            return false;
        }

        public bool GetHighscore(EncodedInt difficultyLevel, out EncodedInt score) {
            if (_highscores.ContainsKey(difficultyLevel)) {
                score = _highscores[difficultyLevel];
                return true;
            }
            else {
                score = new EncodedInt();
                return false;
            }
        }

        /// <summary>
        /// Uses EncodedInt's &gt;= operator; an unknown level counts as not reached.
        /// </summary>
        public bool HasReached(EncodedInt difficultyLevel, EncodedInt score) =>
            _highscores.ContainsKey(difficultyLevel) && _highscores[difficultyLevel] >= score;

        /// <summary>
        /// Raises this user's scores to the other user's higher ones and takes over its statistics.
        /// The early return happens only when both versions are non-null, equally long and differ
        /// in some byte; any other version pair goes ahead. Only levels this user already has are
        /// looked at, so levels known only to otherUser are not added. Each raised level is
        /// appended to the change list, and the change timestamp is left as is.
        /// </summary>
        public void Update(User otherUser) {
            // Version is equal
            var equalVersion = true;
            if(_version != null && otherUser._version != null && _version.Length == otherUser._version.Length) {
                for (int i = 0; i < _version.Length; i++) { equalVersion &= _version[i] == otherUser._version[i]; }    
            }
            if (!equalVersion) { return; }
            
            // Highscores
            foreach(var entry in new List<KeyValuePair<EncodedInt, EncodedInt>>(_highscores)) {
                if (otherUser._highscores.ContainsKey(entry.Key) && otherUser._highscores[entry.Key].Value > entry.Value.Value) {
                    _highscores[entry.Key] = otherUser._highscores[entry.Key];
                    _highscoreChanges.Add(new[]{entry.Key, _highscores[entry.Key]});
                }
            }
            
            // Statistics
            _gameStatistics.Consume(otherUser._gameStatistics);
        }
    
        /// <summary>
        /// The id doubles as the first name. A last-change time of 0 means any loaded data with a
        /// later change wins in UserManager.Merge.
        /// </summary>
        public static User New(byte[] version, string id = DefaultUserId) {
            return new User {
                _version = version,
                _creationTimeStamp = DateTime.Now.Ticks,
                _lastChangeTimeStamp = 0,
                _id = id,
                _name = id,
                _deviceId = SystemInfo.deviceUniqueIdentifier,
                
                // Not Serialized
                _highscores = new Dictionary<EncodedInt, EncodedInt>(),
                _highscoreChanges = new List<EncodedInt[]>(),
                _gameStatistics = new GameStatistics(null)  // not serialized
            };
        }

        /// <summary>
        /// JsonUtility fills only the serialized fields; the code after it rebuilds the skipped
        /// ones. Every loaded highscore is also recorded as a change, so HasChanges is true right
        /// after loading a user who has any score.
        /// </summary>
        public static User FromJson(string json) {
            var user = JsonUtility.FromJson<User>(json);
            
            // Not Serialized
            user._highscores = new Dictionary<EncodedInt, EncodedInt>();
            user._highscoreChanges = new List<EncodedInt[]>();
            // Null or empty packed data leaves an empty highscore table.
            if (user._highscoresPacked != null && user._highscoresPacked.Length > 0) {
                var packedHighscores = DataPacker.Unpack(user._highscoresPacked);
                for (var i = 0; i < packedHighscores.Count; i++) {
                    // Each packed item decodes to the level at [0] and the score at [1], matching
                    // how ToJson writes them.
                    var encodedLevelScore = EncodedInt.GetEncodedInts(packedHighscores[i]);

                    user._highscores[encodedLevelScore[0]] = encodedLevelScore[1];
                    user._highscoreChanges.Add(new[] { encodedLevelScore[0], encodedLevelScore[1] });
                }
            }
            user._gameStatistics = new GameStatistics(user._gameStatisticsPacked);
            
            return user;
        }

        /// <summary>
        /// Refreshes the packed fields from the live dictionary and statistics first, because
        /// JsonUtility only writes the serialized fields.
        /// </summary>
        public string ToJson() {
            var dataToPack = new List<byte[]>();
            foreach (var entry in _highscores) {
                dataToPack.Add(EncodedInt.GetBytes(new List<EncodedInt> { entry.Key, entry.Value }));
            }
            _highscoresPacked = DataPacker.Pack(dataToPack);
            _gameStatisticsPacked = _gameStatistics.Pack();

            return JsonUtility.ToJson(this);
        }

        public override string ToString() {
            var info = _id + "\r\n"; // User's ID
            info += _deviceId + "\r\n";
            info += "highscores:\r\n";
            foreach (var highscore in _highscores) {
                info += highscore.Key.Value + " > " + highscore.Value.Value + "\r\n";
            }
            info += _gameStatistics;
            return info;
        }
    }

    /// <summary>
    /// Static constructor runs on first use of any member, so ActiveUser is never null after that.
    /// </summary>
    public static class UserManager {
        /// <summary>
        /// Start with empty handlers so Invoke needs no null check.
        /// </summary>
        public static event Action<byte[]> DataSaved = data => {};
        public static event Action UserSwitched = () => {};
        
        private static readonly byte[] UserVersion = new byte[3];   // yes, it's 3 bytes

        private static User _user;
        public static User ActiveUser => _user;

        static UserManager() {
            _user = LoadUser(StaticData.UserDataFilePath);
        }

        /// <summary>
        /// Keeps only id and name; highscores, statistics, ads state and timestamps start fresh.
        /// Nothing is saved here.
        /// </summary>
        public static void Reset() {
            var id = _user.Id;
            var name = _user.Name;
            _user = User.New(UserVersion);
            _user.Id = id;
            _user.Name = name;
        }
        
        public static void SaveData() {
            try {
                // A default-id user goes to the shared file, any other id to its own file from
                // UserDataFilePathOf.
                var userDataPath = _user.Id == User.DefaultUserId ? StaticData.UserDataFilePath : UserDataFilePathOf(_user.Id);
                var userJson = _user.ToJson();
                var bytes = Cryption.Encrypt(System.Text.Encoding.Default.GetBytes(userJson));
                System.IO.File.WriteAllBytes(userDataPath, bytes);
                // DataSaved gets the encrypted bytes, the same format Merge accepts, and only
                // while the application is playing.
                if(Application.isPlaying) { DataSaved.Invoke(bytes); }
            }
            catch (Exception e) {
                // Failures are only logged, so callers are not told that a save did not happen.
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Replaces the active user wholesale only if the external data changed strictly later; an
        /// equal or older timestamp is ignored. Null or empty input does nothing. Decrypt or parse
        /// errors are not caught here, no event is raised and nothing is saved.
        /// </summary>
        public static void Merge(byte[] externalData) {
            if (externalData != null && externalData.Length > 0) {
                var user = User.FromJson(System.Text.Encoding.Default.GetString(Cryption.Decrypt(externalData)));
                if (user.LastChangeTimeStamp > _user.LastChangeTimeStamp) {
                    _user = user;
                }
            }
        }

        /// <summary>
        /// If the id's file is missing or unreadable, the current user object is kept and renamed,
        /// so current progress moves to the new id. Deleting the shared file means the next start
        /// finds none and creates a new user. The new id's file is written only by the next
        /// SaveData.
        /// </summary>
        public static void UseUser(string id, string name = null) {
            if (id == User.DefaultUserId) { return; }
            
            var externalUserPath = UserDataFilePathOf(id);
            _user = LoadUser(externalUserPath, _user);
            _user.Id = id;
            _user.Name = name ?? id;

            if (System.IO.File.Exists(StaticData.UserDataFilePath)) {
                System.IO.File.Delete(StaticData.UserDataFilePath);
            }
            
            UserSwitched.Invoke();
        }
        
        private static string UserDataFilePathOf(string id) {
            var path = StaticData.UserDataFilePath;
            // Replaces every "user" in the file name with the id, keeping the directory; e.g.
            // "user.dat" with id "abc" gives "abc.dat". A name without "user" yields the shared
            // path itself.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path).Replace("user", id));
        }

        /// <summary>
        /// A missing file and any read, decrypt or parse error give the same fallback: defaultUser,
        /// or a new user when that is null.
        /// </summary>
        private static User LoadUser(string userDataFilePath, User defaultUser = null) {
            try {
                if (System.IO.File.Exists(userDataFilePath)) {
                    var bytes = System.IO.File.ReadAllBytes(userDataFilePath);
                    var userJson = System.Text.Encoding.Default.GetString(Cryption.Decrypt(bytes));
                    return User.FromJson(userJson);
                }
                return defaultUser ?? User.New(UserVersion);
            }
            catch (Exception e) {
                var user = defaultUser ?? User.New(UserVersion);
                Debug.LogException(e);
                return user;
            }
        }
    }
}
