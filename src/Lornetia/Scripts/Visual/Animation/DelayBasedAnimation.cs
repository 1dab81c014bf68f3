/*
 * Plays a one-shot timeline. Each Frame names a target object, a delay in seconds from when this
 * component was enabled, and whether the target is shown or hidden at that point. Update fires
 * every frame whose delay has passed and marks it Used so it fires once. OnEnable restarts the
 * clock.
 */
using System;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.Animation
{
    public class DelayBasedAnimation : MonoBehaviour
    {
        [SerializeField]
        private Frame[] _frames;

        float _time;

        private void Awake()
        {
            for (int i = 0; i < _frames.Length; i++)
            {
                var frame = _frames[i];
                if (!frame.Target.activeInHierarchy)
                {
                    frame.Target.SetActive(false);
                }
            }
        }

        private void OnEnable()
        {
            _time = 0f;
        }

        private void OnDisable()
        {
            for (int i = 0; i < _frames.Length; i++)
            {
                var frame = _frames[i];
                if (!frame.Target.activeInHierarchy)
                {
                    frame.Target.SetActive(false);
                    frame.Used = false;
                }
            }
        }

        private void Update()
        {
            for (int i = 0; i < _frames.Length; i++)
            {
                var frame = _frames[i];
                // Compared against the time before this frame's delta is added, so a frame with
                // Delay 0 fires on the first Update after enabling. Delays of 0.5 and 1.0 fire on
                // the first Updates where the accumulated time has reached them.
                if (!frame.Used && frame.Delay <= _time)
                {
                    frame.Target.SetActive(frame.Show);
                    frame.Used = true;
                }
            }

            _time += Time.deltaTime;
        }

        [Serializable]
        private class Frame
        {
            public GameObject Target;
            public float Delay;
            public bool Show;

            /// <summary>
            /// Runtime-only flag that is not saved with the component.
            /// </summary>
            [NonSerialized, HideInInspector]
            public bool Used;
        }
    }
}
