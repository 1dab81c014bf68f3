/*
 * Records from a microphone into a looping AudioSource and, each frame, reduces the current
 * spectrum to one dominant-frequency estimate that feeds two separate detectors. The first
 * detector watches a run of consecutive estimates above a threshold and fires once the run has
 * lasted long enough, reversed direction often enough and spanned a wide enough range. The second
 * keeps a sliding window of recent estimates and fires when enough of them repeat the window's
 * oldest value with a small mean difference. Both detectors share _eventTriggered and fire through
 * TriggerAndCleanUp, which raises BlowDetected and resets both detectors' state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class MicHandle : MonoBehaviour
    {
        private const string DeviceName = "Built-in Microphone";
        private const int SampleCount = 1024;
        private const float Threshold = 0.02f;

        /// <summary>
        /// The empty default handler lets BlowDetected() be invoked with no subscribers without
        /// hitting a null delegate.
        /// </summary>
        public event Action BlowDetected = () => {};

        /// <summary>
        /// Estimates from AnalyzeSound, which are in Hz, must exceed this to extend a run.
        /// </summary>
        [Header("First Algorithm")]
        [SerializeField]
        private int _detectionThreshold = 120;

        /// <summary>
        /// Seconds of above-threshold frames, summed from Time.deltaTime, that a run needs before
        /// it is tested.
        /// </summary>
        [SerializeField]
        private float _detectionDuration = .2f;

        /// <summary>
        /// Minimum spread between the largest and smallest value in a run.
        /// </summary>
        [SerializeField]
        private float _detectionRange = 300f;

        /// <summary>
        /// Minimum direction reversals in a run; the run must also hold more values than this
        /// before it is tested.
        /// </summary>
        [SerializeField]
        private int _signChanges = 3;

        [Header("Second Algorithm")]
        [SerializeField]
        private int _queueSize = 7;

        /// <summary>
        /// The window fires only if more than this many entries share the oldest entry's integer
        /// part.
        /// </summary>
        [SerializeField]
        private int _maxPairNumber = 3;

        /// <summary>
        /// The mean absolute difference from the oldest entry must stay below this.
        /// </summary>
        [SerializeField]
        private int _difRange = 300;

        private AudioSource _audio;
        private float[] _spectrum;
        private readonly List<float> _pitchValues = new List<float>();

        /// <summary>
        /// Holds the last positive estimate pushed into _queue, and is reset to 0 on trigger.
        /// </summary>
        private float _lastEnqueuedValue;
        private readonly Queue<float> _queue = new Queue<float>();

        private float _detectionTime;
        private bool _eventTriggered;

        public void Clear()
        {
            _eventTriggered = false;
            if (_pitchValues.Count > 0)
            {
                _pitchValues.Clear();
            }

            _detectionTime = 0;
        }

        private void Start()
        {
            // Requires an AudioSource on the same GameObject.
            _audio = gameObject.GetComponent<AudioSource>();
            _audio.loop = true;
            _spectrum = new float[SampleCount];

            StartMicListener();
        }

        private void Update()
        {
            // StartMicListener returns without calling Play when the device is not recording, so
            // the start is retried on every frame until playback runs.
            if (!_audio.isPlaying)
            {
                StartMicListener();
            }

            // Order matters: NoiseBasedDetection can clear _eventTriggered when the pitch falls,
            // and SteadyValuesBasedDetection sees that in the same frame.
            var pitchValue = AnalyzeSound(_audio);
            NoiseBasedDetection(pitchValue);
            SteadyValuesBasedDetection(pitchValue);
        }

        private void StartMicListener()
        {
            // With min 16000 and max 48000 the clip records at 32000 Hz; the clip is a 2-second
            // loop.
            Microphone.GetDeviceCaps(DeviceName, out var minFreq, out var maxFreq);
            _audio.clip = Microphone.Start(DeviceName, true, 2, maxFreq > 0 ? (minFreq + maxFreq) / 2 : 44100); // 0, 0: any rate
            if (!Microphone.IsRecording(DeviceName))
            {
                return;
            }
            // Spins on the main thread until the device has written its first samples, so playback
            // never starts on an empty clip.
            while (Microphone.GetPosition(DeviceName) <= 0) {}
            _audio.Play();
        }

        private void NoiseBasedDetection(float pitchValue)
        {
            // While latched, the flag stays set as long as the estimate stays above the threshold;
            // a single frame at or below it re-arms detection.
            if (_eventTriggered) // Prevents triggering the same event in row
            {
                _eventTriggered = pitchValue > _detectionThreshold;
                return;
            }

            if (pitchValue > _detectionThreshold)
            {
                _pitchValues.Add(pitchValue);
                _detectionTime += Time.deltaTime;

                // Count > _signChanges means at least _signChanges + 1 values, which is four with
                // the default of 3.
                if (_detectionTime >= _detectionDuration && _pitchValues.Count > _signChanges)
                {
                    var min = _pitchValues[1] < _pitchValues[0] ? _pitchValues[1] : _pitchValues[0];
                    var max = _pitchValues[1] > _pitchValues[0] ? _pitchValues[1] : _pitchValues[0];
                    var signChanges = 0;
                    // The first pair seeds min, max and the starting direction.
                    var lastSign = (int) Mathf.Sign(_pitchValues[1] - _pitchValues[0]);

                    for (var i = 2; i < _pitchValues.Count; ++i)
                    {
                        // Mathf.Sign returns 1 for a zero difference, so equal neighbours count as
                        // rising. Example: 130,150,140,160,145 gives +,-,+,- and 3 reversals, but
                        // the spread of 30 fails the default range of 300.
                        var sign = (int) Mathf.Sign(_pitchValues[i] - _pitchValues[i - 1]);
                        if (sign != lastSign)
                        {
                            ++signChanges;
                            lastSign = sign;
                        }

                        if (min > _pitchValues[i])
                        {
                            min = _pitchValues[i];
                        }
                        else if (max < _pitchValues[i])
                        {
                            max = _pitchValues[i];
                        }
                    }

                    // If this fails, the run keeps growing and the whole list is checked again on
                    // the next frame.
                    if (signChanges >= _signChanges && max - min >= _detectionRange)
                    {
                        TriggerAndCleanUp();
                        return;
                    }
                }

                return;
            }

            // A frame at or below the threshold ends the run and discards it.
            if (_pitchValues.Count > 0)
            {
                _pitchValues.Clear();
            }

            _detectionTime = 0;
        }

        private void SteadyValuesBasedDetection(float pitchValue)
        {
            var analyze = false;
            // The cast truncates, so an estimate below 1 Hz counts as silence; AnalyzeSound
            // returns 0 when no bin passes its threshold.
            if ((int) pitchValue > 0)
            {
                _queue.Enqueue(pitchValue);
                _lastEnqueuedValue = pitchValue;
            }
            else if ((int) _lastEnqueuedValue > -1)
            {
                // A silent frame enqueues -1 as a marker.
                _queue.Enqueue(-1);
            }

            // The window is capped at _queueSize, and analysis runs only on frames that pushed out
            // an old entry.
            if (_queue.Count > _queueSize)
            {
                _queue.Dequeue();
                analyze = true;
            }

            if (_eventTriggered || !analyze || _queue.Count < _queueSize)
            {
                return;
            }

            float diffCount = 0;
            float diffSum = 0;
            var pairs = 0;
            var isFirst = true;
            float firstValue = 0;
            // Every later entry is compared with the oldest one, not with its neighbour.
            foreach (var value in _queue)
            {
                if (isFirst)
                {
                    firstValue = value;
                    isFirst = false;
                    continue;
                }

                var diff = 0f;
                // Pairs where both entries are silence markers add nothing to the sum or the
                // count.
                if ((int) value > 0 || (int) firstValue > 0)
                {
                    diff = Mathf.Abs(value - firstValue);
                    ++diffCount;
                    if ((int) value == (int) firstValue)
                    {
                        ++pairs;
                    }
                }

                diffSum += diff;
            }

            // Example: oldest 187.6 and six entries whose integer part is 187 gives pairs = 6 > 3.
            // When pairs fails, the && skips the division, which would be 0/0 for a window that is
            // all silence.
            if (pairs > _maxPairNumber && diffSum/diffCount < _difRange)
            {
                TriggerAndCleanUp();
            }
        }

        /// <summary>
        /// Resets both detectors. The flag is set after the handlers run, so a handler that calls
        /// Clear still leaves detection latched.
        /// </summary>
        private void TriggerAndCleanUp()
        {
            BlowDetected();

            _eventTriggered = true;
            _pitchValues.Clear();
            _queue.Clear();
            _lastEnqueuedValue = 0;

            _detectionTime = 0;
        }

        /// <summary>
        /// Picks the loudest bin above Threshold, refines its position from the ratios of its
        /// neighbours, and converts the bin index to Hz with 24000 Hz spread over SampleCount bins.
        /// </summary>
        private float AnalyzeSound(AudioSource source)
        {
            source.GetSpectrumData(_spectrum, 0, FFTWindow.BlackmanHarris);

            float maxV = 0;
            var maxN = 0;
            for (var i = 0; i < SampleCount; i++)
            {
                // Strict comparison keeps the earlier bin on a tie; if no bin exceeds Threshold,
                // maxN stays 0 and the result is 0.
                if (_spectrum[i] <= maxV || !(_spectrum[i] > Threshold))
                {
                    continue;
                }

                maxV = _spectrum[i];
                maxN = i;
            }

            var freqN = (float) maxN;
            // Edge bins lack a neighbour and skip refinement. The divisor is the peak value, which
            // exceeds Threshold.
            if (maxN > 0 && maxN < SampleCount - 1)
            {
                var dL = _spectrum[maxN-1] / _spectrum[maxN];
                var dR = _spectrum[maxN+1] / _spectrum[maxN];
                // Example: maxN=10, dL=0.5, dR=0.7 gives 10 + 0.5*(0.49-0.25) = 10.12, returned as
                // 10.12*23.4375 ≈ 237.19 Hz.
                freqN += 0.5f * (dR * dR - dL * dL);
            }

            return freqN * 24000f / SampleCount;
        }
    }
}
