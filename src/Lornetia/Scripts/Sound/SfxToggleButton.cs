/*
 * Flips SoundManager's sound-effect flag from a UI button and shows the on or off sprite to match.
 * Start sets the sprite once, and Toggle updates it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Sound
{
    [RequireComponent(typeof(Image))]
    [RequireComponent(typeof(Button))]
    public class SfxToggleButton : MonoBehaviour
    {
        [SerializeField] private Sprite _onState;
        [SerializeField] private Sprite _offState;

        private Image _image;

        public void Toggle()
        {
            var sound = SoundManager.Instance;
            sound.SfxEnabled = !sound.SfxEnabled;

            // Checked after the flip, so the click is requested only when effects were just
            // switched on, not when switching them off.
            if (sound.SfxEnabled)
            {
                sound.Play(SoundManager.SoundEffectName.ButtonClick);
            }

            _image.sprite = (sound.SfxEnabled) ? _onState : _offState;
        }

        private void Start()
        {
            _image = _image ?? GetComponent<Image>();
            _image.sprite = SoundManager.Instance.SfxEnabled ? _onState : _offState;
        }
    }
}
