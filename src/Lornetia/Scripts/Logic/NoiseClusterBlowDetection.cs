/*
 * Detects breath-like noise: each frame it reads the microphone spectrum, scales its lowest
 * _sampleCap bins and marks the frame as noisy (many up/down reversals across bins) and loud
 * enough (mean above a cap). The last _samplesCount marked frames sit in a queue whose objects are
 * reused, and BlowDetected fires once enough of them are both. After firing, Update does nothing
 * until Clear resets the flag and zeroes the retained samples. The microphone starts from a
 * coroutine, and analysis waits until playback is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class NoiseClusterBlowDetection : MonoBehaviour
    {
        public event Action BlowDetected = () => { };

        [SerializeField]
        private FFTWindow _fftWindow;

        /// <summary>
        /// Length of the buffer passed to GetSpectrumData, which Unity requires to be a power of
        /// two from 64 to 8192.
        /// </summary>
        [SerializeField]
        private int _sampleSize = 1024;

        [SerializeField]
        private int _samplesCount = 8;

        /// <summary>
        /// Only the lowest this many bins are analysed; the value must not exceed _sampleSize.
        /// </summary>
        [SerializeField]
        private int _sampleCap = 16;

        [SerializeField]
        private float _noiseRatio = .6f;

        [SerializeField]
        private float _minSumCap = 0.015f;

        [SerializeField]
        private int _minNoisePatternCount = 2;

        private AudioSource _audioSource;
        private Queue<SpectrumSample> _spectrumSamples;
        private float[] _samplesBuffer;
        private bool _eventTriggered;
        /// <summary>
        /// Rescales magnitudes relative to 48 kHz; 1.0884354 is 48000/44100, the fallback rate,
        /// until the coroutine computes the real value.
        /// </summary>
        private float _freqScale;

        /// <summary>
        /// True only when a device exists and playback has begun.
        /// </summary>
        public bool Initialized => Microphone.devices.Length > 0 && _audioSource.isPlaying;

        public void Clear()
        {
            _eventTriggered = false;
            // Samples stay in the queue, so the window remains full and later frames overwrite
            // them.
            foreach (var spectrumSample in _spectrumSamples)
            {
                Array.Clear(spectrumSample.Values, 0, spectrumSample.Values.Length);
                spectrumSample.HasMinSum = false;
                spectrumSample.IsNoise = false;
            }
        }

        private void Start()
        {
            _audioSource = gameObject.GetComponent<AudioSource>();
            _spectrumSamples = new Queue<SpectrumSample>();
            _samplesBuffer = new float[_sampleSize];
            _freqScale = 1.0884354f;

            StartCoroutine(StartMicListener());
        }

        private void Update()
        {
            if (!_audioSource.isPlaying || _eventTriggered)
            {
                return;
            }

            _audioSource.GetSpectrumData(_samplesBuffer, 0, _fftWindow);

            // Once the window is full, the oldest sample object is recycled instead of allocating
            // a new one.
            var currentSample = _spectrumSamples.Count < _samplesCount
                ? new SpectrumSample(_sampleCap)
                : _spectrumSamples.Dequeue();

            currentSample.IsNoise = false;
            currentSample.HasMinSum = false;

            float magnitude = 0;
            float peaks = 0;
            int lastSign = 0;

            currentSample.Values[0] = _samplesBuffer[0] * _freqScale;
            for (var i = 1; i < _sampleCap; i++)
            {
                var value = currentSample.Values[i] = _samplesBuffer[i] * _freqScale;
                // The first difference only sets lastSign; each later change of direction counts
                // as a peak.
                var currSign = (int) Mathf.Sign(currentSample.Values[i] - currentSample.Values[i - 1]);
                if (lastSign != 0 && currSign != lastSign)
                {
                    ++peaks;
                }

                lastSign = currSign;
                magnitude += value;
            }

            // Example: a cap of 16 gives 15 differences, at most 14 reversals, and a threshold of
            // 15*0.6 = 9. The magnitude sums bins 1 onward but is divided by the full _sampleCap.
            currentSample.IsNoise = peaks >= (_sampleCap - 1) * _noiseRatio;
            currentSample.HasMinSum = magnitude / _sampleCap > _minSumCap;

            _spectrumSamples.Enqueue(currentSample);

            // Evaluates only when the window is full.
            if (_spectrumSamples.Count == _samplesCount)
            {
                var counter = 0;
                foreach (var sample in _spectrumSamples)
                {
                    if (sample.HasMinSum && sample.IsNoise)
                    {
                        ++counter;
                    }
                }

                if (counter >= _minNoisePatternCount)
                {
                    _eventTriggered = true;
                    BlowDetected();
                }
            }
        }

        private IEnumerator StartMicListener()
        {
            Microphone.GetDeviceCaps("Built-in Microphone", out var minFreq, out var maxFreq);

            var frequency = maxFreq > 0 ? (minFreq + maxFreq) / 2 : 44100; // 0, 0: any rate
            // Example: 44100 Hz gives 48000/44100 ≈ 1.088. The clip is a 1-second loop.
            _freqScale = 48000f / frequency;
            _audioSource.clip = Microphone.Start("Built-in Microphone", true, 1, frequency);
            _audioSource.loop = true;
            _audioSource.ignoreListenerVolume = true;
            _audioSource.ignoreListenerPause = true;
            // 256 is the lowest AudioSource priority.
            _audioSource.priority = 256;

            // Waits across frames, without blocking, until the device has written samples.
            yield return new WaitUntil(() =>Microphone.GetPosition("Built-in Microphone") > 0);

            _audioSource.Play();
        }

        /// <summary>
        /// Mutable per-frame record that is reused in place through the queue.
        /// </summary>
        private class SpectrumSample
        {
            public readonly float[] Values;
            public bool HasMinSum;
            public bool IsNoise;

            public SpectrumSample(int numOfValues)
            {
                Values = new float[numOfValues];
            }
        }
    }
}
