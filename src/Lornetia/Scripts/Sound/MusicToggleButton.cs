/*
 * Flips SoundManager's music flag from a UI button and swaps the button's sprite to match. Start
 * shows the current state once, and Toggle keeps the sprite in sync afterwards.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Sound
{
    [RequireComponent(typeof(Image))]
    [RequireComponent(typeof(Button))]
    public class MusicToggleButton : MonoBehaviour
    {
        [SerializeField] private Sprite _onState;
        [SerializeField] private Sprite _offState;

        private Image _image;

        public void Toggle()
        {
            var sound = SoundManager.Instance;
            sound.MusicEnabled = !sound.MusicEnabled;

            // Checked after the flip, so the click is requested only when music has just been
            // switched on.
            if (sound.MusicEnabled)
            {
                sound.Play(SoundManager.SoundEffectName.ButtonClick);
            }

            // Relies on _image having been set in Start.
            _image.sprite = (sound.MusicEnabled) ? _onState : _offState;
        }

        private void Start()
        {
            _image = _image ?? GetComponent<Image>();
            _image.sprite = SoundManager.Instance.MusicEnabled ? _onState : _offState;
        }
    }
}
