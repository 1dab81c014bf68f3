/*
 * The on-screen texts of a game and the menu panel: the open task's reaction points, the score and
 * the chosen difficulty level. The score stays shown under the menu after a game and is hidden at
 * launch.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    [DisallowMultipleComponent]
    public class GameScreenManager : MonoBehaviour
    {
        private static GameScreenManager _gameScreenManager = null;

        [SerializeField]
        private Text _points = null;

        [SerializeField]
        private Text _score = null;

        [SerializeField]
        private Text _difficultyLevel = null;

        [SerializeField]
        private GameObject _menu = null;

        public static GameScreenManager Instance { get { return _gameScreenManager; } }

        /// <summary>
        /// -1 hides the points.
        /// </summary>
        public int Points
        {
            set
            {
                _points.gameObject.SetActive(value != -1);
                _points.text = value.ToString();
            }
        }

        public int Score
        {
            set { _score.text = value.ToString(); }
        }

        /// <summary>
        /// Takes the index of the chosen setup and shows it counted from 1.
        /// </summary>
        public int DifficultyLevel
        {
            set { _difficultyLevel.text = (value + 1).ToString(); }
        }

        public void ShowMenue(bool showLastScore)
        {
            _menu.SetActive(true);
            _score.gameObject.SetActive(showLastScore);
        }

        public void HideMenue()
        {
            _menu.SetActive(false);
            _score.gameObject.SetActive(true);
        }

        private void Awake()
        {
            if (_gameScreenManager != null && _gameScreenManager != this)
            {
                Destroy(gameObject);
                return;
            }
            _gameScreenManager = this;
        }

        private void OnDestroy()
        {
            if (_gameScreenManager == this)
            {
                _gameScreenManager = null;
            }
        }
    }
}
