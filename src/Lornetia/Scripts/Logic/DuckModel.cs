/*
 * Drives the duck character's Animator through its integer "state" parameter. The Task setter maps
 * each PlayersTask to a state, and DidIt, Fail and TimeUp set a result state and then reset it to
 * -1 at the end of the frame so it is applied once. The Pass task runs a coroutine that slides
 * this duck and a second duck along x while the pass effect shows progress. The last assigned task
 * is kept so the pass only returns the animator to idle if no other task replaced it.
 */
using System.Collections;
using Assets.Lornetia.Scripts.Sound;
using Assets.Lornetia.Scripts.Visual;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic {
    
    public class DuckModel : MonoBehaviour {

        [SerializeField] private Animator _secondDuck;
        [SerializeField] private PassEffect _passEffect;
        
        private Animator _animator;
        private PlayersTask _activeTask;               // Lastly assigned
        
        /// <summary>
        /// Horizontal travel of the pass; the second duck starts at x = -_distance.
        /// </summary>
        [SerializeField] private float _distance = 4.5f;
        private float _passDuration;

        private Vector3 _startPosition;

        public PlayersTask Task {
            set {
                // Values not listed only update _activeTask.
                switch (value) {
                    case PlayersTask.SitUp:
                        _animator.SetInteger("state", 2);
                        break;
                    case PlayersTask.LayDown:
                        _animator.SetInteger("state", 3);
                        break;
                    case PlayersTask.ShakeIt:
                        _animator.SetInteger("state", 6);
                        break;
                    case PlayersTask.Blow:
                        _animator.SetInteger("state", 5);
                        break;
                    case PlayersTask.Touch:
                        _animator.SetInteger("state", 4);
                        break;
                    case PlayersTask.Pass:
                        StartCoroutine(Pass());
                        break;
                }
                _activeTask = value;
            }
        }

        /// <summary>
        /// Must be set before a Pass task; with zero or less the movement loop is skipped and
        /// everything resets at once.
        /// </summary>
        public float PassDuration {
            get => _passDuration;
            set => _passDuration = value;
        }

        public void Clear(bool showIdle = true) {
            if (showIdle) {
                _animator.SetInteger("state", 0);
            }
        }
    
        public void DidIt() {
            _animator.SetInteger("state", 1);
            StartCoroutine(ClearAnimationState());
        }
        
        public void Fail() {
            _animator.SetInteger("state", 8);
            StartCoroutine(ClearAnimationState());
        }
        
        public void TimeUp() {
            _animator.SetInteger("state", 8);
            StartCoroutine(ClearAnimationState());
        }
        
        public void PlayFailSound() {
            SoundManager.Instance.Play(SoundManager.SoundEffectName.Sigh);
        }
        
        public void PlayAppearSound() {
            SoundManager.Instance.Play(SoundManager.SoundEffectName.Pass);
        }

        private void Awake() {
            _animator = GetComponent<Animator>();
            _passEffect.gameObject.SetActive(false);
            _startPosition = transform.position;
        }
        
        private IEnumerator ClearAnimationState() {
            yield return new WaitForEndOfFrame();
            // -1 clears the result state after one frame so it is not applied again.
            _animator.SetInteger("state", -1);
        }

        private IEnumerator Pass() {
            var firstPos = _startPosition;
            var secondPos = _startPosition;
            secondPos.x = -_distance;

            _passEffect.Progress = 0;
            _passEffect.gameObject.SetActive(true);
            _animator.SetInteger("state", 7);

            transform.position = firstPos;

            _secondDuck.transform.position = secondPos;
            _secondDuck.gameObject.SetActive(true);
            
            float t = 0;
            // g0 = (-0.5)³ × 7.75 = -0.96875, the curve's start value, so g starts at 0.
            var g0 = Mathf.Pow(-0.5f, 3) * 7.75f;
            while (t < _passDuration) {
                t += Time.deltaTime;
                // Clamped so the last step lands exactly on the end value.
                if (t > _passDuration) {
                    t = _passDuration;
                }

                var f = t / _passDuration - 0.5f;
                // A cubic ease that is fast at both ends and slowest in the middle: g is 0 at the
                // start, about 0.484 halfway and 0.96875 at the end. The first duck's x goes from
                // 0 to about 0.97 × distance, and the second from -distance to about -0.03 ×
                // distance.
                var g = (f * f * f * 7.75f - g0) * 0.5f;
                firstPos.x = g * _distance;
                secondPos.x = (g-1) * _distance;

                transform.position = firstPos;
                _secondDuck.transform.position = secondPos;
                _passEffect.Progress = g;
                yield return new WaitForEndOfFrame();
            }

            transform.position = _startPosition;
            _secondDuck.transform.position = new Vector3(-_distance, _startPosition.y, _startPosition.z);
            _secondDuck.gameObject.SetActive(false);
            _passEffect.gameObject.SetActive(false);
            // Another task assigned during the pass keeps its own animation state.
            if (_activeTask == PlayersTask.Pass) {
                _animator.SetInteger("state", 0);
            }
        }
    }
}
