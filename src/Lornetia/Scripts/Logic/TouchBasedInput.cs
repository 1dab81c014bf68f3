/*
 * Raises HandDetected once the number of touches reaches _handToutches, then stays latched until
 * the count drops below it. Awake turns on multi-touch when the device supports touch and records
 * this in Active.
 */
using System;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class TouchBasedInput : MonoBehaviour
    {
        public event Action HandDetected = () => {};

        [SerializeField]
        private int _handToutches = 4;

        private bool _active;
        private bool _eventTriggered;

        public bool Active => _active;

        public bool HandOnScreen => _eventTriggered;

        private void Awake()
        {
            if (Input.touchSupported)
            {
                _active = Input.multiTouchEnabled = true;
            }
        }

        private void Update()
        {
            if (_eventTriggered)
            {
                // Re-arms only after the touch count falls below the limit.
                _eventTriggered = Input.touchCount >= _handToutches;
            }
            else if (Input.touchCount >= _handToutches)
            {
                HandDetected();
                _eventTriggered = true;
            }
        }
    }
}
