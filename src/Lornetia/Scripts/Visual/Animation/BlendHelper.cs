/*
 * Drives a character's face by switching child objects for the beak, eyes and eyebrows on and off.
 * Each public method records one target state for its group. Only when that state differs from the
 * current one does it arm _apply and reset _tillClear to _clearDelay. LateUpdate then reapplies
 * the on/off pattern for all three groups every frame until the countdown runs out. After that it
 * stops touching the objects until the next state change. The eye and eyebrow arrays are read at
 * indexes 0 and 1, so each needs at least two entries.
 */
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.Animation
{
    public class BlendHelper : MonoBehaviour
    {
        /// <summary>
        /// Parent objects for the open and closed beak. The top and bottom parts listed with them
        /// are switched separately depending on the beak state.
        /// </summary>
        [Header("Beak")]
        [SerializeField]
        private GameObject _opened;

        [SerializeField] private GameObject _openedTopA;
        [SerializeField] private GameObject _openedTopB;
        [SerializeField] private GameObject _openedBottom;

        [SerializeField] private GameObject _closed;
        [SerializeField] private GameObject _closedTop;
        [SerializeField] private GameObject _closedBottom;

        /// <summary>
        /// Each eye set holds two objects at indexes 0 and 1. LateUpdate enables one set and
        /// disables the other three.
        /// </summary>
        [Header("Eyes")]
        [SerializeField]
        private GameObject[] _happyEyes;

        [SerializeField] private GameObject[] _intenseEyes;
        [SerializeField] private GameObject[] _wearilyEyes;
        [SerializeField] private GameObject[] _openedEyes;

        /// <summary>
        /// Two alternative eyebrow pairs, selected by _eyeBrowsState 0 or 1.
        /// </summary>
        [Header("Eyebrows")]
        [SerializeField]
        private GameObject[] _eyeBrows0;

        [SerializeField] private GameObject[] _eyeBrows1;

        /// <summary>
        /// Seconds that LateUpdate keeps reapplying the current pattern after the latest state
        /// change.
        /// </summary>
        [Space, SerializeField]
        private float _clearDelay;

        /// <summary>
        /// Both start at None, which no switch in LateUpdate handles. That group's objects stay as
        /// placed in the scene until a state method is called.
        /// </summary>
        private BeakStates _beakState;
        private EyesStates _eyesState;
        private bool _apply;
        /// <summary>
        /// -1 means no eyebrow state has been chosen yet; LateUpdate handles only 0 and 1.
        /// </summary>
        private int _eyeBrowsState = -1;
        /// <summary>
        /// Counts down from _clearDelay after each state change. The initial 0.1 is never read,
        /// because LateUpdate returns while _apply is false and every method that sets _apply also
        /// overwrites this value.
        /// </summary>
        float _tillClear = 0.1f;

        public void EyeBrows0()
        {
            // Calling with the state already set does nothing, so repeated calls don't restart the
            // countdown; every state method below follows the same pattern.
            if (_eyeBrowsState != 0)
            {
                _eyeBrowsState = 0;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void EyeBrows1()
        {
            if (_eyeBrowsState != 1)
            {
                _eyeBrowsState = 1;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void Happy()
        {
            if (_eyesState != EyesStates.Happy)
            {
                _eyesState = EyesStates.Happy;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void Intense()
        {
            if (_eyesState != EyesStates.Intense)
            {
                _eyesState = EyesStates.Intense;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void Wearily()
        {
            if (_eyesState != EyesStates.Wearily)
            {
                _eyesState = EyesStates.Wearily;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void Opened()
        {
            if (_eyesState != EyesStates.Opened)
            {
                _eyesState = EyesStates.Opened;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void OpenWide()
        {
            if (_beakState != BeakStates.OpenedWide)
            {
                _beakState = BeakStates.OpenedWide;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void OpenedFlat()
        {
            if (_beakState != BeakStates.OpenedFlat)
            {
                _beakState = BeakStates.OpenedFlat;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void Closed()
        {
            if (_beakState != BeakStates.Closed)
            {
                _beakState = BeakStates.Closed;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        public void ClosedFlat()
        {
            if (_beakState != BeakStates.ClosedFlat)
            {
                _beakState = BeakStates.ClosedFlat;
                _apply = true;
                _tillClear = _clearDelay;
            }
        }

        private void LateUpdate()
        {
            if(!_apply)
            {
                return;
            }

            // When the countdown reaches zero, that frame applies nothing. With _clearDelay 0.5 at
            // 60 frames per second, about 29 frames reapply the pattern. A _clearDelay of zero or
            // less clears _apply on the first frame without applying anything.
            _tillClear -= Time.deltaTime;
            if (_tillClear <= 0)
            {
                _apply = false;
                return;
            }

            // The initial -1 matches no case, so both eyebrow pairs are left untouched.
            switch (_eyeBrowsState)
            {
                case 0:
                    _eyeBrows0[0].SetActive(true);
                    _eyeBrows0[1].SetActive(true);
                    _eyeBrows1[0].SetActive(false);
                    _eyeBrows1[1].SetActive(false);
                    break;
                case 1:
                    _eyeBrows0[0].SetActive(false);
                    _eyeBrows0[1].SetActive(false);
                    _eyeBrows1[0].SetActive(true);
                    _eyeBrows1[1].SetActive(true);
                    break;
            }

            // Exactly one of the four eye sets ends up active; None leaves them all as they are.
            switch (_eyesState)
            {
                case EyesStates.Happy:
                    _happyEyes[0].SetActive(true);
                    _happyEyes[1].SetActive(true);
                    _intenseEyes[0].SetActive(false);
                    _intenseEyes[1].SetActive(false);
                    _wearilyEyes[0].SetActive(false);
                    _wearilyEyes[1].SetActive(false);
                    _openedEyes[0].SetActive(false);
                    _openedEyes[1].SetActive(false);
                    break;
                case EyesStates.Intense:
                    _happyEyes[0].SetActive(false);
                    _happyEyes[1].SetActive(false);
                    _intenseEyes[0].SetActive(true);
                    _intenseEyes[1].SetActive(true);
                    _wearilyEyes[0].SetActive(false);
                    _wearilyEyes[1].SetActive(false);
                    _openedEyes[0].SetActive(false);
                    _openedEyes[1].SetActive(false);
                    break;
                case EyesStates.Wearily:
                    _happyEyes[0].SetActive(false);
                    _happyEyes[1].SetActive(false);
                    _intenseEyes[0].SetActive(false);
                    _intenseEyes[1].SetActive(false);
                    _wearilyEyes[0].SetActive(true);
                    _wearilyEyes[1].SetActive(true);
                    _openedEyes[0].SetActive(false);
                    _openedEyes[1].SetActive(false);
                    break;
                case EyesStates.Opened:
                    _happyEyes[0].SetActive(false);
                    _happyEyes[1].SetActive(false);
                    _intenseEyes[0].SetActive(false);
                    _intenseEyes[1].SetActive(false);
                    _wearilyEyes[0].SetActive(false);
                    _wearilyEyes[1].SetActive(false);
                    _openedEyes[0].SetActive(true);
                    _openedEyes[1].SetActive(true);
                    break;
            }

            // OpenedWide shows every opened part and hides the closed parent. OpenedFlat shows
            // both parents, with only the bottom opened part and the top closed part.
            switch (_beakState)
            {
                case BeakStates.OpenedWide:
                    _openedTopA.SetActive(true);
                    _openedTopB.SetActive(true);
                    _openedBottom.SetActive(true);
                    _opened.SetActive(true);
                    _closed.SetActive(false);
                    break;
                case BeakStates.OpenedFlat:
                    _openedTopA.SetActive(false);
                    _openedTopB.SetActive(false);
                    _openedBottom.SetActive(true);
                    _opened.SetActive(true);
                    _closedTop.SetActive(true);
                    _closedBottom.SetActive(false);
                    _closed.SetActive(true);
                    break;
                // Closed and ClosedFlat set the same objects. Neither touches the opened top and
                // bottom parts, so those keep whatever the last open state gave them.
                case BeakStates.Closed:
                    _opened.SetActive(false);
                    _closedTop.SetActive(true);
                    _closedBottom.SetActive(false);
                    _closed.SetActive(true);
                    break;
                case BeakStates.ClosedFlat:
                    _opened.SetActive(false);
                    _closedTop.SetActive(true);
                    _closedBottom.SetActive(false);
                    _closed.SetActive(true);
                    break;
            }
        }

        private enum BeakStates
        {
            None,
            OpenedWide,
            OpenedFlat,
            Closed,
            ClosedFlat
        }

        private enum EyesStates
        {
            None,
            Happy,
            Intense,
            Wearily,
            Opened
        }
    }
}
