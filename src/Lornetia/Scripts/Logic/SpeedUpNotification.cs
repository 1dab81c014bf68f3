/*
 * Slides the object horizontally from _range left of its first-seen position to _range right over
 * _duration, then deactivates it. Show captures that home position on its first call, moves the
 * object to the left end and restarts the animation; OnEnable starts the animation whenever the
 * object is activated.
 */
using UnityEngine;
using System.Collections;

namespace Assets.Lornetia.Scripts.Logic
{
    public class SpeedUpNotification : MonoBehaviour
    {
        [SerializeField]
        private float _range = 5f;

        [SerializeField]
        private float _duration = .5f;

        private Vector3 _offset;
        private bool _offsetInitialized;

        public void Show()
        {
            if (!_offsetInitialized)
            {
                _offset = transform.position;
                _offsetInitialized = true;
            }
            transform.position = new Vector3(_offset.x - _range, _offset.y, _offset.z);
            StopAllCoroutines();
            // SetActive(true) on an already active object does not fire OnEnable, so the animation
            // is restarted here. An inactive object cannot start coroutines, and there OnEnable
            // starts it instead.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(Animate());
            }
            gameObject.SetActive(true);
        }

        private void OnEnable()
        {
            StartCoroutine(Animate());
        }

        private IEnumerator Animate()
        {
            var left = new Vector3(_offset.x - _range, _offset.y, _offset.z);
            var right = new Vector3(_offset.x + _range, _offset.y, _offset.z);
            var current = 0f;
            while (current < _duration)
            {
                current += Time.deltaTime;
                float val = current/_duration;
                if (val > 1.0f)
                {
                    val = 1.0f;
                }

                // Maps val from 0..1 to -1..1, so (a³+1)/2 moves fast at both ends and slows near
                // the centre; val 0.25 gives 0.4375.
                float a = (val - 0.5f) * 2.0f;
                float easedVal = ((a * a * a) + 1) * 0.5f;
                transform.position = Vector3.Lerp(left, right, easedVal);
                yield return new WaitForEndOfFrame();
            }

            // Deactivating stops this coroutine and lets the next Show or enable restart it.
            gameObject.SetActive(false);
        }
    }
}
