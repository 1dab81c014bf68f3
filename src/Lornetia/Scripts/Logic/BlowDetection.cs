/*
 * Listens to the microphone through a looping AudioSource clip and raises BlowDetected once when
 * strong low-frequency energy lasts over several frames. Each frame it reads the FFT spectrum,
 * keeps the first _sampleCap bins scaled by _freqScale in a queue of recent frames, and counts
 * queued bins above _realValueCap of the loudest value seen so far. After firing, and from the
 * start because _eventTriggered begins true, it does nothing until Clear is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic {
    public class BlowDetection : MonoBehaviour {
        public event Action BlowDetected = () => { };

        [SerializeField] private FFTWindow _fftWindow;
        
        [SerializeField] private int _sampleSize = 1024;
        [SerializeField] private int _samplesCount = 8;
        [SerializeField] private float _realValueCap = 0.6f;
        [SerializeField] private float _minValueCap = 0.15f;
        [SerializeField] private int _sampleCap = 16;
        [SerializeField] private int _minPeacksCount = 4;

        private bool _eventTriggered = true;
        
        private AudioSource _audioSource;
        private Queue<float[]> _spectrumSamples;
        private float[] _samplesBuffer;

        private float _maxValue;
        private float _freqScale;

        private int _peaksCount = 0;

        public void Clear() {
            _eventTriggered = false;
            _maxValue = _minValueCap;
            _peaksCount = 0;
            // Zeroes the queued frames but keeps them, so the queue stays full and old sound
            // cannot count as peaks.
            foreach (var spectrumSample in _spectrumSamples) {
                for (var i = 0; i < spectrumSample.Length; i++) {
                    spectrumSample[i] = 0;
                }
            }
        }
        
        private void Start() {
            _audioSource = gameObject.GetComponent<AudioSource>();
            _spectrumSamples = new Queue<float[]>();
            _samplesBuffer = new float[_sampleSize];
            _maxValue = _minValueCap;
            
            StartCoroutine(StartMicListener());
        }

        private void Update() {
            if (!_audioSource.isPlaying || _eventTriggered) { return; }
            _audioSource.GetSpectrumData(_samplesBuffer, 0, _fftWindow);
            // Reuses the oldest frame once the queue is full, so it never holds more than
            // _samplesCount frames.
            var spectrumData = _spectrumSamples.Count < _samplesCount ? new float[_sampleCap] : _spectrumSamples.Dequeue();

            spectrumData[0] = _samplesBuffer[0] * _freqScale;
            var max = spectrumData[0];
            for (var i = 1; i < _sampleCap; i++) {
                var value = spectrumData[i] = _samplesBuffer[i] * _freqScale;
                if (value > max) {
                    max = value;
                }
            }
            // The reference maximum only grows until Clear resets it; the _minValueCap floor stops
            // faint noise from being normalised into peaks.
            if (max > _maxValue) {
                _maxValue = max;
            }
            _peaksCount = 0;
            // Counts only the queued frames, so the current frame is counted from the next update;
            // with defaults that is at most 7 × 16 = 112 bins.
            foreach (var queueSample in _spectrumSamples) {
                for (var i = 0; i < queueSample.Length; i++) {
                    var normalized = queueSample[i] / _maxValue;
                    if (normalized > _realValueCap) {
                        _peaksCount++;
                    }
                }
            }
            
            if (_peaksCount >= _minPeacksCount) {
                BlowDetected();
                _eventTriggered = true;
            }
            
            _spectrumSamples.Enqueue(spectrumData);
        }

        private IEnumerator StartMicListener() {
            const string mic = "Built-in Microphone";
            Microphone.GetDeviceCaps(mic, out var minFreq, out var maxFreq);
            // Midpoint of the device's supported range, or 44100 when it reports 0, 0; e.g. 44100
            // gives a scale of about 1.088.
            var frequency = maxFreq > 0 ? (minFreq + maxFreq) / 2 : 44100; // 0, 0: any rate
            _freqScale = 48000f / frequency;
            _audioSource.clip = Microphone.Start(mic, true, 1, frequency);
            _audioSource.loop = true;
            // Playing before the microphone has written any samples would play an empty clip.
            yield return new WaitUntil(() => Microphone.GetPosition(mic) > 0);
            _audioSource.Play();
        }
    }
}
