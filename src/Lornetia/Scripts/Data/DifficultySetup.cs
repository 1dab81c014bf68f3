/*
 * Designer-tuned asset that turns a speed level into game pacing: how many successful tasks unlock
 * it, how long a beat segment lasts, and how many particles to emit. Each lookup divides the speed
 * level by _numberOfSpeedLevels into a 0–1 progress, runs it through a curve and lerps between a
 * min and max field.
 */
using UnityEngine;
using Assets.Utilities.Attributes;

namespace Assets.Lornetia.Scripts.Data
{
    [CreateAssetMenu(menuName = "Gameplay/New DifficultySetup")]
    public class DifficultySetup : ScriptableObject
    {
        [SerializeField] private AnimationCurve _maxToMinBaseSegmentProgress;

        [SerializeField] private AnimationCurve _minToMaxSpeedUpProgress;

        [SerializeField] [Min(0)] private int _maxPartcilesRate;

        [SerializeField] private AnimationCurve _particlesRateProgress;

        [SerializeField] [Range(0.1f, 0.5f)] private float _maxBeatSegmentDuration = 0.3f;

        [SerializeField] [Range(0.1f, 0.5f)] private float _minBeatSegmentDuration = 0.15f;

        [SerializeField] private bool _enablePlayerAssintance;

        [SerializeField] [Range(1, 10)] private int _numberOfSpeedLevels = 6;

        [SerializeField] private int _minSuccessfullTasks = 10;

        [SerializeField] private int _maxSuccessfullTasks = 20;

        /// <summary>
        /// Duration at progress 0; if the curve gives 0 there, this is _maxBeatSegmentDuration,
        /// e.g. 0.3.
        /// </summary>
        public float InitialBeatSegmentDuration => Mathf.Lerp(_maxBeatSegmentDuration, _minBeatSegmentDuration, _maxToMinBaseSegmentProgress.Evaluate(0));

        public bool EnablePlayerAssistance { get => _enablePlayerAssintance; set => _enablePlayerAssintance = value; }

        /// <summary>
        /// Writes value and returns true only when the level is below _numberOfSpeedLevels and
        /// enough tasks have succeeded; otherwise value is untouched. Example: 6 levels, level 3
        /// gives 0.5; if both curves return 0.5, 15 of the 10–20 tasks are needed and the duration
        /// becomes 0.225, halfway from 0.3 to 0.15.
        /// </summary>
        public bool GetBeatSegmentDuration(float speedLevel, float numberOfSucceededTasks, ref float value)
        {
            if (speedLevel < _numberOfSpeedLevels)
            {
                var speedUpProgress = speedLevel / _numberOfSpeedLevels;
                var progress = _minToMaxSpeedUpProgress.Evaluate(speedUpProgress);
                var requiredSuccessfulTasks = Mathf.Lerp(_minSuccessfullTasks, _maxSuccessfullTasks, progress);

                if (numberOfSucceededTasks >= requiredSuccessfulTasks)
                {
                    speedUpProgress = speedLevel / _numberOfSpeedLevels;
                    progress = _maxToMinBaseSegmentProgress.Evaluate(speedUpProgress);
                    value = Mathf.Lerp(_maxBeatSegmentDuration, _minBeatSegmentDuration, progress);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 at or past the top level; e.g. a curve value of 0.4 at progress 0.5 with
        /// _maxPartcilesRate 50 gives 20.
        /// </summary>
        public float GetParticlesRate(float speedLevel)
        {
            if(speedLevel < _numberOfSpeedLevels)
            {
                var speedProgress = speedLevel / _numberOfSpeedLevels;
                var particlesRateProgress = _particlesRateProgress.Evaluate(speedProgress);
                return particlesRateProgress * _maxPartcilesRate;
            }
            return 0;
        }

        /// <summary>
        /// Doubles the rate, truncates it and adds 3 to 5, since the integer Random.Range excludes
        /// 6; rate 20 gives 43 to 45.
        /// </summary>
        public int GetParticlesBurstCount(float speedLevel)
        {
            return (int)(GetParticlesRate(speedLevel) * 2) + Random.Range(3,6);
        }
    }
}
