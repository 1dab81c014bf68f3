/*
 * Shows the player the expected action in green at _rightAction and the action actually taken in
 * red at _wrongAction. Each task kind has a FeedbackPair holding one object for the device facing
 * up and one for facing down: SitUp and LayDown pick up or down from the task itself, while shake,
 * blow and touch use the orientation passed in. Show hides every pair first, so only the two
 * current markers are visible, and Pass has no marker. If both actions resolve to the same object,
 * the second call moves it to the wrong-action position and colors it red.
 */
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic {
    public class FailureFeedback : MonoBehaviour {

        [System.Serializable]
        private struct FeedbackPair {
            [SerializeField] private GameObject _upState;
            [SerializeField] private GameObject _downState;

            /// <summary>
            /// Only Up and Down show anything; the object needs a SpriteRenderer for the color.
            /// </summary>
            public void Show(DeviceOrientation orientation, Vector3 position, Color color) {
                if (orientation == DeviceOrientation.Up) {
                    _upState.transform.position = position;
                    _upState.SetActive(true);
                    _upState.GetComponent<SpriteRenderer>().color = color;
                }
                else if (orientation == DeviceOrientation.Down) {
                    _downState.transform.position = position;
                    _downState.SetActive(true);
                    _downState.GetComponent<SpriteRenderer>().color = color;
                }
            }

            /// <summary>
            /// Null checks let a pair with an unassigned slot be cleared without errors.
            /// </summary>
            public void Clear() {
                if (_upState != null) {
                    _upState.SetActive(false);
                }
                if (_downState != null) {
                    _downState.SetActive(false);
                }
            }
        }

        [Header("States")]
        [SerializeField] private FeedbackPair _orientation;
        [SerializeField] private FeedbackPair _shake;
        [SerializeField] private FeedbackPair _blow;
        [SerializeField] private FeedbackPair _touch;

        [Header("Positions")]
        [SerializeField] private Transform _rightAction;
        [SerializeField] private Transform _wrongAction;

        public void Show(PlayersTask rightAction, DeviceOrientation rightOrientation, PlayersTask wrongAction, DeviceOrientation wrongOrientation) {
            Clear();

            switch (rightAction) {
                case PlayersTask.SitUp:
                    _orientation.Show(DeviceOrientation.Up, _rightAction.position, Color.green);
                    break;
                case PlayersTask.LayDown:
                    _orientation.Show(DeviceOrientation.Down, _rightAction.position, Color.green);
                    break;
                case PlayersTask.ShakeIt:
                    _shake.Show(rightOrientation, _rightAction.position, Color.green);
                    break;
                case PlayersTask.Blow:
                    _blow.Show(rightOrientation, _rightAction.position, Color.green);
                    break;
                case PlayersTask.Touch:
                    _touch.Show(rightOrientation, _rightAction.position, Color.green);
                    break;
            }

            switch (wrongAction) {
                case PlayersTask.SitUp:
                    _orientation.Show(DeviceOrientation.Up, _wrongAction.position, Color.red);
                    break;
                case PlayersTask.LayDown:
                    _orientation.Show(DeviceOrientation.Down, _wrongAction.position, Color.red);
                    break;
                case PlayersTask.ShakeIt:
                    _shake.Show(wrongOrientation, _wrongAction.position, Color.red);
                    break;
                case PlayersTask.Blow:
                    _blow.Show(wrongOrientation, _wrongAction.position, Color.red);
                    break;
                case PlayersTask.Touch:
                    _touch.Show(wrongOrientation, _wrongAction.position, Color.red);
                    break;
            }
        }

        public void Clear() {
            _orientation.Clear();
            _shake.Clear();
            _blow.Clear();
            _touch.Clear();
        }

        /// <summary>
        /// Hides all markers before the first Show.
        /// </summary>
        private void Awake() {
            Clear();
        }
    }
}
