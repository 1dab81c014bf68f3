/*
 * Hints which move the called-out task asks for, on difficulties that enable player assistance.
 */
using Assets.Lornetia.Scripts.Logic;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    public class PlayerAssistance : MonoBehaviour
    {
        [SerializeField]
        private GameObject _sitUp = null;

        [SerializeField]
        private GameObject _layDown = null;

        [SerializeField]
        private GameObject _shakeIt = null;

        [SerializeField]
        private GameObject _blow = null;

        [SerializeField]
        private GameObject _touch = null;

        /// <summary>
        /// Shows only the hint for the given task; a Pass shows none.
        /// </summary>
        public void Show(PlayersTask task)
        {
            Hide();

            switch (task)
            {
                case PlayersTask.SitUp:
                    _sitUp.SetActive(true);
                    break;
                case PlayersTask.LayDown:
                    _layDown.SetActive(true);
                    break;
                case PlayersTask.ShakeIt:
                    _shakeIt.SetActive(true);
                    break;
                case PlayersTask.Blow:
                    _blow.SetActive(true);
                    break;
                case PlayersTask.Touch:
                    _touch.SetActive(true);
                    break;
            }
        }

        public void Hide()
        {
            _sitUp.SetActive(false);
            _layDown.SetActive(false);
            _shakeIt.SetActive(false);
            _blow.SetActive(false);
            _touch.SetActive(false);
        }
    }
}
