/*
 * Watches the accelerometer, and gravity from the gyroscope when the device has one, and raises
 * ShakeDetected with a running count and OrientationChanged with an axis vector. Each frame,
 * Update averages the frame's acceleration samples and low-pass filters them. Whatever is left
 * over, squared, opens a timed window once it passes a threshold, and the window fires a shake if
 * the amplitude changed direction often enough. Orientation comes from gravity thresholds on gyro
 * devices, or otherwise from classifying each acceleration axis, with the change broadcast after a
 * short delay. Clear resets shake state, cancels a pending broadcast and can re-read orientation
 * without raising the event.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic {
    public class AccelerationBasedInput : MonoBehaviour {
        /// <summary>
        /// Empty handlers let Invoke run without null checks.
        /// </summary>
        public event Action<int> ShakeDetected = delegate(int shakeCounter) {  };
        public event Action<Vector3> OrientationChanged = delegate(Vector3 orientation) {  };

        [Header("Orientation (accleration based)")] 
        [SerializeField] [Range(0.5f, 1)] private float _upperThreshold = 0.85f;
        [SerializeField] [Range(0, 0.5f)] private float _lowerThreshold = 0.3f;
        [Header("Orientation (gyro based)")] 
        [SerializeField] [Range(0.5f, 1)] private float _threshold = 0.9f;
        [Header("Shake-Detection")] 
        [SerializeField] private float _accelerometerUpdateInterval = 1.0f / 60.0f;
        /// <summary>
        /// Start derives the filter factor as interval / width; defaults give 1/60 ≈ 0.0167 per
        /// frame.
        /// </summary>
        [SerializeField] private float _lowPassKernelWidthInSeconds = 1.0f;
        /// <summary>
        /// Start squares this in place so it can be compared with sqrMagnitude; the default 2
        /// becomes 4.
        /// </summary>
        [SerializeField] private float _shakeDetectionThreshold = 2.0f;
        [SerializeField] private float _shakeDetectionWindow = 0.5f;
        [SerializeField] private int _amplitudeSlopeChangesThreshold = 3;
        
        // consumers units can query
        private Vector3 _orientation;
        
        // helpers
        private float _lowPassFilterFactor;
        private Vector3 _lowPassValue;
        /// <summary>
        /// Negative means no detection window is open.
        /// </summary>
        private float _remainingDetectionTime = -1;
        private int _shakeCounter;
        private float _lastAmplitude;
        private int _amplitudeSlopeChanges;
        private int _amplitudeSlopeSign;
        
        // gyroscrope available
        private bool _supportsGyroscope;
        // Cancel Orientation change if shake detected
        private Coroutine _coroutine;
        /// <summary>
        /// Previous frame's landscape dot product, used to spot frames where it barely moved.
        /// </summary>
        private float _prevAbsDot0U;

        public Vector3 Orientation => _orientation;

        public void Clear(bool withCurrentOrientation) {
            _orientation = Vector3.zero;
            if (withCurrentOrientation) {
                if (_supportsGyroscope) {
                    // gyroscope based
                    var gravity = Input.gyro.gravity;
                    // Gravity along -y gives (0,1,0), along -z gives (0,0,1); unless exactly one
                    // holds, orientation stays zero.
                    var x = gravity.y <= -_threshold ? 1 : 0;
                    var y = gravity.z <= -_threshold ? 1 : 0;
                    if (x + y == 1) {
                        _orientation = new Vector3(0, x, y);
                    }
                }
                else {
                    // acceleration based
                    var acceleratorDirection = PreciseAcceleration();
                    var x = GetAxisValue(acceleratorDirection.x);
                    var y = GetAxisValue(acceleratorDirection.y);
                    var z = GetAxisValue(acceleratorDirection.z);
                    // Accepted only when every axis is decided and exactly one is 1; e.g. (0.1,
                    // 0.95, 0.2) gives (0,1,0).
                    if (x > -1 && y > -1 && z > -1 && x + y + z == 1) {
                        _orientation = new Vector3(x, y, z);
                    }
                }   
            }

            _remainingDetectionTime = -1;
            _lastAmplitude = 0;
            _amplitudeSlopeChanges = 0;
            _amplitudeSlopeSign = 0;
            // Stops a pending delayed broadcast so an orientation from before the clear is not
            // raised afterwards.
            if (_coroutine != null) {
                StopCoroutine(_coroutine);
                _coroutine = null;
            }
        }
        
        private void Awake() {
            _supportsGyroscope = SystemInfo.supportsGyroscope;
            if (_supportsGyroscope) {
                Input.gyro.enabled = true;
            }
        }

        private void Start() {
            // shake
            _lowPassFilterFactor = _accelerometerUpdateInterval / _lowPassKernelWidthInSeconds;
            _shakeDetectionThreshold *= _shakeDetectionThreshold;
            _lowPassValue = PreciseAcceleration();
        }

        private void Update() {
            // ---------------------------- Shake Detection ------------------------------------------------------------
            var acceleration = PreciseAcceleration();
            // An exponential moving average that follows slow changes such as gravity; subtracting
            // it leaves only quick movement.
            _lowPassValue = Vector3.Lerp(_lowPassValue, acceleration, _lowPassFilterFactor);
            // highPassValue 
            var deltaAcceleration = acceleration - _lowPassValue;
            var amplitude = deltaAcceleration.sqrMagnitude;
            if (amplitude >= _shakeDetectionThreshold) {
                if (_remainingDetectionTime < 0) {
                    _remainingDetectionTime = _shakeDetectionWindow;
                    _amplitudeSlopeChanges = 1;
                    // The amplitude is a squared magnitude and never negative, so the window
                    // always starts with slope sign +1.
                    _amplitudeSlopeSign = (int)Mathf.Sign(amplitude);
                }
                else {// get the slope sign and count the changes
                    // Only frames above the threshold count a flip, but _lastAmplitude is updated
                    // every frame, so comparisons are against the previous frame.
                    var amplitudeDelta = (int)Mathf.Sign(amplitude - _lastAmplitude);
                    if (amplitudeDelta != _amplitudeSlopeSign) {
                        _amplitudeSlopeChanges++;
                        _amplitudeSlopeSign = amplitudeDelta;
                    }
                }
            }
            if (_remainingDetectionTime > 0) {
                _remainingDetectionTime -= Time.deltaTime;
                if (_remainingDetectionTime <= 0 && _amplitudeSlopeChanges >= _amplitudeSlopeChangesThreshold) {
                    // The counter is passed before it is incremented, so the first shake reports
                    // 0.
                    ShakeDetected.Invoke(_shakeCounter);
                    _shakeCounter++;
                    _remainingDetectionTime = -1;
                }
            }
            _lastAmplitude = amplitude;

            // ---------------------------- Orientation Detection ------------------------------------------------------------
            if (_supportsGyroscope) {
                // gyroscope based
                var gravity = Input.gyro.gravity;
                var x = gravity.y <= -_threshold ? 1 : 0;
                var y = gravity.z <= -_threshold ? 1 : 0;
                // notify
                if (x + y == 1) {
                    var currentOrientation = new Vector3(0, x, y);
                    // Raised only on change, immediately and without the acceleration path's
                    // gating.
                    if (_orientation != currentOrientation) {
                        _orientation = currentOrientation;
                        OrientationChanged.Invoke(currentOrientation);
                    }
                }
            }
            else {
                // acceleration based
                var x = GetAxisValue(acceleration.x);
                var y = GetAxisValue(acceleration.y);
                var z = GetAxisValue(acceleration.z);

                // Shake detection
                var shake = true;
                //Basic orientation can be calculated via taking the dot product of 
                //the accelerometer and reference axis vectors
                var absDotAgainst0U = Mathf.Abs(Vector3.Dot(acceleration, new Vector3(acceleration.x, 0, -1)));      // landscape
                var absDotAgainst0O = Mathf.Abs(Vector3.Dot(acceleration, new Vector3(0, -1, acceleration.z)));      // portrait

                var threshold = 0.85f;
                // shake starts true and becomes false only here, when the portrait dot is above
                // 0.85 and the landscape dot moved less than 0.1 since the last frame; an
                // orientation change is accepted only then.
                if(absDotAgainst0O > threshold) {
                    var diffAbsDot0U = absDotAgainst0U - _prevAbsDot0U;
                    if (Mathf.Abs(diffAbsDot0U) < .1f) {
                        // Devices freezes with abnormal acceleration. Skip then.
                        shake = false;
                    }
                }
                _prevAbsDot0U = absDotAgainst0U;
                
                // Notifiy
                if (x > -1 && y > -1 && z > -1 && x + y + z == 1) {
                    var currentOrientation = new Vector3(x, y, z);
                    if (!shake && _orientation != currentOrientation) {
                        // A y result needs the landscape dot below 0.35 and a z result needs it
                        // above 0.9; an x result never passes this test.
                        if ((currentOrientation.y > 0 && absDotAgainst0U < 0.35f) // landscape
                        || (currentOrientation.z > 0 && absDotAgainst0U > 0.9f)
                        ) {
                            _orientation = currentOrientation;
                            // _orientation is updated at once, but listeners hear of it 0.025 s
                            // later unless Clear stops the coroutine first.
                            _coroutine = StartCoroutine(BroadcastOrientationChangeWithDelay(currentOrientation, 0.025f));
                        }
                    }
                }
            }
        }

        private IEnumerator BroadcastOrientationChangeWithDelay(Vector3 orientation, float delay) {
            yield return new WaitForSeconds(delay);
            OrientationChanged.Invoke(orientation);
            _coroutine = null;
        }

        private int GetAxisValue(float rawValue) {
            if (Mathf.Abs(rawValue) >= _upperThreshold) { return 1; }
            if (Mathf.Abs(rawValue) <= _lowerThreshold) { return 0; }
            return -1;
        }
        
        /// <summary>
        /// Time-weighted average of this frame's acceleration events, or the zero vector when there
        /// are none. Example: (0,1,0) for 0.01 s and (0,0.5,0) for 0.03 s give y = (0.01 + 0.015) /
        /// 0.04 = 0.625.
        /// </summary>
        private Vector3 PreciseAcceleration() {
            // get average acceleration
            var time = 0.0f;
            var speed = Vector3.zero;
            foreach (var evnt in Input.accelerationEvents) {
                speed += evnt.acceleration * evnt.deltaTime;
                time += evnt.deltaTime;
            }
            if (time > 0) {
                speed *= 1.0f / time;
            }
            return speed;
        }
    }
}
