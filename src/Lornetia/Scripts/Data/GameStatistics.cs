/*
 * Tracks how often each player task succeeded, plus single-player and multiplayer session counts,
 * all as EncodedInt. The constructor seeds the five known tasks and zero session counts through
 * Init, then overlays any saved bytes. Pack writes the layout that LoadSavedData reads, so the two
 * must change together. Consume merges another instance's totals in, and Clear returns to the
 * seeded state.
 */
using Assets.Lornetia.Scripts.Logic;
using Assets.Utilities.Data;
using Assets.Utilities.Types.Encoded;
using System;
using System.Collections.Generic;

namespace Assets.Lornetia.Scripts.Data
{
    public class GameStatistics
    {
        private readonly Dictionary<PlayersTask, EncodedInt> _succeededTaskCounters;
        private EncodedInt _numberOfSinglePlayerSessions;
        private EncodedInt _numberOfMultiplayerSessions;

        /// <summary>
        /// Null data leaves the seeded state; bad data can leave it partly loaded, because
        /// LoadSavedData stops at the first exception.
        /// </summary>
        public GameStatistics(byte[] data)
        {
            _succeededTaskCounters = new Dictionary<PlayersTask, EncodedInt>();
            Init();
            if (data != null)
            {
                LoadSavedData(data);
            }
        }

        /// <summary>
        /// None and Pass are never counted; a task without an entry is first added with a default
        /// value, then incremented.
        /// </summary>
        public void IncreaseSucceededTaskCounter(PlayersTask task)
        {
            if( task == PlayersTask.None || task == PlayersTask.Pass)
            {
                return;
            }
            if (!_succeededTaskCounters.ContainsKey(task))
            {
                _succeededTaskCounters[task] = default;
            }
            _succeededTaskCounters[task]++;
        }

        /// <summary>
        /// Returns -1 rather than a count for None, Pass or a task with no entry, so -1 means
        /// untracked, not zero successes.
        /// </summary>
        public EncodedInt SucceededTaskCounter(PlayersTask task)
        {
            if(task == PlayersTask.None || task == PlayersTask.Pass || !_succeededTaskCounters.ContainsKey(task))
            {
                return new EncodedInt(-1);
            }
            return _succeededTaskCounters[task];
        }

        public EncodedInt NumberOfSinglePlayerSessions { get => _numberOfSinglePlayerSessions; set => _numberOfSinglePlayerSessions = value; }
        public EncodedInt NumberOfMultiplayerSessions { get => _numberOfMultiplayerSessions; set => _numberOfMultiplayerSessions = value; }

        /// <summary>
        /// Adds every counter of otherStatistics into this one, creating missing tasks at 0, and
        /// sums both session counts; otherStatistics is only read, and a null argument throws.
        /// </summary>
        public void Consume(GameStatistics otherStatistics)
        {
            foreach (var succeededTaskCounter in otherStatistics._succeededTaskCounters)
            {
                if(!_succeededTaskCounters.ContainsKey(succeededTaskCounter.Key))
                {
                    _succeededTaskCounters[succeededTaskCounter.Key] = new EncodedInt(0);
                }
                _succeededTaskCounters[succeededTaskCounter.Key] += otherStatistics._succeededTaskCounters[succeededTaskCounter.Key];
            }
            _numberOfSinglePlayerSessions += otherStatistics._numberOfSinglePlayerSessions;
            _numberOfMultiplayerSessions += otherStatistics._numberOfMultiplayerSessions;
        }

        public void Clear()
        {
            _succeededTaskCounters.Clear();
            Init();
        }

        /// <summary>
        /// Needs an empty dictionary, since Add throws on an existing key; the constructor and
        /// Clear call it only right after creating or clearing it.
        /// </summary>
        private void Init()
        {
            _succeededTaskCounters.Add(PlayersTask.SitUp, default);
            _succeededTaskCounters.Add(PlayersTask.LayDown, default);
            _succeededTaskCounters.Add(PlayersTask.ShakeIt, default);
            _succeededTaskCounters.Add(PlayersTask.Blow, default);
            _succeededTaskCounters.Add(PlayersTask.Touch, default);

            _numberOfSinglePlayerSessions = new EncodedInt(0);
            _numberOfMultiplayerSessions = new EncodedInt(0);
        }
        /// <summary>
        /// Part 0 is a flat list of alternating task id and count, part 1 the single-player count,
        /// part 2 the multiplayer count. Any exception is swallowed and null returned.
        /// </summary>
        public byte[] Pack()
        {
            try
            {
                var list = new List<EncodedInt>();
                foreach (var taskCounter in _succeededTaskCounters)
                {
                    list.Add(new EncodedInt((int)taskCounter.Key));
                    list.Add(taskCounter.Value);
                }
                return DataPacker.Pack(new List<byte[]> { EncodedInt.GetBytes(list), EncodedInt.ToByteArray(_numberOfSinglePlayerSessions), EncodedInt.ToByteArray(_numberOfMultiplayerSessions) });
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// One line per task as "task &gt; count", then the two session counts without labels, each
        /// ending in CRLF.
        /// </summary>
        public override string ToString()
        {
            var msg = "game statistics:\r\n";
            if (_succeededTaskCounters == null || _succeededTaskCounters.Count == 0)
            {
                msg += "no task statistics\r\n";
            }
            else
            {
                foreach (var taskCounter in _succeededTaskCounters)
                {
                    msg += taskCounter.Key + " > " + taskCounter.Value + "\r\n";
                }
            }
            msg += _numberOfSinglePlayerSessions + "\r\n";
            msg += _numberOfMultiplayerSessions + "\r\n";

            return msg;
        }

        private void LoadSavedData(byte[] data)
        {
            try
            {
                var packedData = DataPacker.Unpack(data);
                var savedTaskCounters = EncodedInt.GetEncodedInts(packedData[0]);
                // An odd length means the pairs are broken, so task counters are skipped while
                // session counts are still read. Saved pairs overwrite the seeded entries and may
                // add tasks beyond them.
                if (savedTaskCounters.Length % 2 == 0)
                {
                    for (var n = 0; n < savedTaskCounters.Length; n += 2)
                    {
                        _succeededTaskCounters[(PlayersTask)savedTaskCounters[n].Value] = savedTaskCounters[n + 1];
                    }
                }
                _numberOfSinglePlayerSessions = EncodedInt.FromByteArray(packedData[1]);
                _numberOfMultiplayerSessions = EncodedInt.FromByteArray(packedData[2]);
            }
            catch (Exception)
            {
            }
        }
    }
}
