/*
 * Shared storage file paths and the build version read from the "version" text resource.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Data
{
    public static class StaticData
    {
        private static Version _version;
        public static Version Version
        {
            get
            {
                // In play mode the version is loaded once, cached and announced through
                // VersionChanged on that first load; outside play mode every access reloads it
                // without caching or raising the event.
                if (Application.isPlaying)
                {
                    if (_version != null)
                    {
                        return _version;
                    }
                    _version = new Version(Resources.Load<TextAsset>("version").text);
                    VersionChanged(_version);
                    return _version;
                }
                else
                {
                    return new Version(Resources.Load<TextAsset>("version").text);
                }
            }
        }
        /// <summary>
        /// Starts with an empty handler, so the getter can invoke it without a null check.
        /// </summary>
        public static event Action<Version> VersionChanged = (Version version) => { };

        public static readonly string UserDataFilePath = Application.persistentDataPath + "/user.data";
        public static readonly string AchievementsProgressFilePath = Application.persistentDataPath + "/user.ach";

        /// <summary>
        /// Fixed when the class is first used, to the minute, so runs started in the same minute
        /// share a log file name.
        /// </summary>
        public static readonly string LogsFilePath = Application.persistentDataPath + "/" + DateTime.Now.ToString("dd_MM_yyyy__HH_mm", new CultureInfo("de-DE")) + ".log";
    }
}
