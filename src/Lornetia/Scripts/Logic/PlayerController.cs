/*
 * Collects the acceleration, touch and blow input components from the same GameObject in Awake and
 * turns their events into PlayersTask values raised through Executed. Reporting is gated by
 * _sleeping, which starts true, so nothing is raised until WakeUp. Orientation events also update
 * a DeviceOrientation while awake. ActiveTask and Clear read the acceleration input's orientation
 * directly, whatever the sleep state.
 */
using System;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class PlayerController : MonoBehaviour
    {
        private AccelerationBasedInput _accelerationBasedInput;
        private TouchBasedInput _touchBasedInput;
        private NoiseClusterBlowDetection _blowDetection;
        private DeviceOrientation _deviceOrientation;
        private bool _sleeping = true;

        public event Action<PlayersTask> Executed = task => { };

        /// <summary>
        /// Vector3.up maps to SitUp and Vector3.forward to LayDown; any other orientation is
        /// Undefined.
        /// </summary>
        public PlayersTask ActiveTask
        {
            get
            {
                if (_accelerationBasedInput.Orientation == Vector3.up)
                {
                    return PlayersTask.SitUp;
                }

                if (_accelerationBasedInput.Orientation == Vector3.forward)
                {
                    return PlayersTask.LayDown;
                }

                return PlayersTask.Undefined;
            }
        }

        public bool HasBlowInput => _blowDetection.Initialized;

        public DeviceOrientation Orientation => _deviceOrientation;

        public void Sleep()
        {
            _sleeping = true;
        }

        public void WakeUp()
        {
            _sleeping = false;
        }

        /// <summary>
        /// With withCurrentOrientation set and a recognised orientation, this only records that
        /// orientation and returns early, so neither input component is cleared. Otherwise the
        /// orientation becomes Undefined and both components are reset.
        /// </summary>
        public void Clear(bool withCurrentOrientation)
        {
            if (withCurrentOrientation)
            {
                if (_accelerationBasedInput.Orientation == Vector3.up)
                {
                    _deviceOrientation = DeviceOrientation.Up;
                    return;
                }

                if (_accelerationBasedInput.Orientation == Vector3.forward)
                {
                    _deviceOrientation = DeviceOrientation.Down;
                    return;
                }
            }

            _deviceOrientation = DeviceOrientation.Undefined;
            _accelerationBasedInput.Clear(withCurrentOrientation);
            _blowDetection.Clear();
        }

        private void Awake()
        {
            _accelerationBasedInput = GetComponent<AccelerationBasedInput>();
            // Vectors other than up, forward and zero leave _deviceOrientation unchanged and raise
            // nothing.
            _accelerationBasedInput.OrientationChanged += orientation =>
            {
                if (_sleeping)
                {
                    return;
                }

                if (orientation == Vector3.up)
                {
                    _deviceOrientation = DeviceOrientation.Up;
                    Executed(PlayersTask.SitUp);
                }
                else if (orientation == Vector3.forward)
                {
                    _deviceOrientation = DeviceOrientation.Down;
                    Executed(PlayersTask.LayDown);
                }
                else if(orientation == Vector3.zero)
                {
                    _deviceOrientation = DeviceOrientation.Undefined;
                }
            };
            // The shake count is ignored; every shake while awake raises ShakeIt.
            _accelerationBasedInput.ShakeDetected += shakeCounter =>
            {
                if (!_sleeping)
                {
                    Executed(PlayersTask.ShakeIt);
                }
            };

            _touchBasedInput = GetComponent<TouchBasedInput>();
            _touchBasedInput.HandDetected += () =>
            {
                if (!_sleeping)
                {
                    Executed(PlayersTask.Touch);
                }
            };

            _blowDetection = GetComponent<NoiseClusterBlowDetection>();
            _blowDetection.BlowDetected += () =>
            {
                if (!_sleeping)
                {
                    Executed(PlayersTask.Blow);
                }
            };
        }
    }
}
