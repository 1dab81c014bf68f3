/*
 * Loops through a list of frame objects, showing one at a time for its Duration in seconds.
 * OnEnable shows the first frame and starts the Animate coroutine, stopping any earlier one first.
 * OnDisable stops the coroutine and hides whichever frame is current. _activeFrame is shared
 * between the coroutine and OnDisable, so the correct object gets hidden.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.Animation
{
    public class SimpleAnimation : MonoBehaviour
    {
        [SerializeField]
        private Frame[] _frames;

        private Coroutine _coroutine;

        private int _activeFrame;

        private void Awake()
        {
            for (int i = 0; i < _frames.Length; i++)
            {
                if (!_frames[i].Target.activeInHierarchy)
                {
                    _frames[i].Target.SetActive(false);
                }
            }
        }

        private void OnEnable()
        {
            // With no frames, no coroutine starts, and OnDisable skips hiding as well.
            if (_frames.Length > 0)
            {
                // Resets to the first frame every time the component is enabled.
                _frames[_activeFrame = 0].Target.SetActive(true);
                if (_coroutine != null)
                {
                    StopCoroutine(_coroutine);
                }

                _coroutine = StartCoroutine(Animate());
            }
        }

        private void OnDisable()
        {
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);
            }

            _coroutine = null;
            if (_frames.Length > 0)
            {
                _frames[_activeFrame].Target.SetActive(false);
            }
        }

        private IEnumerator Animate()
        {
            while (true)
            {
                var frame = _frames[_activeFrame];
                frame.Target.SetActive(true);
                yield return new WaitForSeconds(frame.Duration);
                frame.Target.SetActive(false);
                // After the last frame the index wraps to 0. With two frames of 0.2 and 0.3
                // seconds, the cycle repeats every 0.5 seconds.
                _activeFrame++;
                if (_activeFrame >= _frames.Length)
                {
                    _activeFrame = 0;
                }
            }
        }

        [Serializable]
        private class Frame
        {
            public GameObject Target;
            public float Duration;
        }
    }
}
