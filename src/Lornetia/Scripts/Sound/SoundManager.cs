/*
 * Plays the main theme and the sound effects. The theme fades in and out on the music source and
 * follows the game's tempo through its pitch; effects play once on the effects source. Both can be
 * switched off, and the choice is kept in PlayerPrefs.
 */
using System.Collections;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Sound
{
    [DisallowMultipleComponent]
    public class SoundManager : MonoBehaviour
    {
        private const string MusicEnabledKey = "music_enabled";
        private const string SfxEnabledKey = "sfx_enabled";

        private static SoundManager _soundManager = null;

        [SerializeField]
        private AudioSource _music = null;

        [SerializeField]
        private AudioSource _effects = null;

        [SerializeField]
        private AudioClip _buttonClick = null;

        [SerializeField]
        private AudioClip _success = null;

        [SerializeField]
        private AudioClip _fail = null;

        [SerializeField]
        private AudioClip _timeUp = null;

        [SerializeField]
        private AudioClip _pass = null;

        [SerializeField]
        private AudioClip _sigh = null;

        [SerializeField]
        private AudioClip[] _lornetiaVoices = null;

        [SerializeField]
        private float _fadeDuration = 1f;

        /// <summary>
        /// The beat segment duration the theme was recorded at; it plays at pitch 1 at this tempo.
        /// </summary>
        [SerializeField]
        private float _themeBeatSegmentDuration = 0.25f;

        private Coroutine _fadeCoroutine;

        public enum SoundEffectName
        {
            ButtonClick,
            Success,
            Fail,
            TimeUp,
            Pass,
            Sigh,
            RandomLornetia
        }

        public static SoundManager Instance { get { return _soundManager; } }

        /// <summary>
        /// Scales the theme's pitch so its beat matches the given beat segment duration.
        /// </summary>
        public float BeatSegmentDuration
        {
            set { _music.pitch = _themeBeatSegmentDuration / value; }
        }

        /// <summary>
        /// Switching off stops the theme; switching on plays it again at its current fade volume.
        /// </summary>
        public bool MusicEnabled
        {
            get { return !PlayerPrefs.HasKey(MusicEnabledKey) || PlayerPrefs.GetInt(MusicEnabledKey) == 1; }
            set
            {
                PlayerPrefs.SetInt(MusicEnabledKey, value ? 1 : 0);
                PlayerPrefs.Save();

                if (value)
                {
                    _music.Play();
                }
                else
                {
                    _music.Stop();
                }
            }
        }

        public bool SfxEnabled
        {
            get { return !PlayerPrefs.HasKey(SfxEnabledKey) || PlayerPrefs.GetInt(SfxEnabledKey) == 1; }
            set
            {
                PlayerPrefs.SetInt(SfxEnabledKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public void Play(SoundEffectName soundEffectName)
        {
            if (!SfxEnabled)
            {
                return;
            }

            _effects.PlayOneShot(GetClip(soundEffectName));
        }

        public void FadeInMainTheme()
        {
            if (MusicEnabled && !_music.isPlaying)
            {
                _music.Play();
            }

            Fade(1f);
        }

        public void FadeOutMainTheme()
        {
            Fade(0f);
        }

        private void Awake()
        {
            if (_soundManager != null && _soundManager != this)
            {
                Destroy(gameObject);
                return;
            }
            _soundManager = this;

            // The theme starts silent and loops until the app ends; FadeInMainTheme brings it in.
            _music.loop = true;
            _music.volume = 0f;
        }

        private void OnDestroy()
        {
            if (_soundManager == this)
            {
                _soundManager = null;
            }
        }

        private AudioClip GetClip(SoundEffectName soundEffectName)
        {
            switch (soundEffectName)
            {
                case SoundEffectName.ButtonClick:
                    return _buttonClick;
                case SoundEffectName.Success:
                    return _success;
                case SoundEffectName.Fail:
                    return _fail;
                case SoundEffectName.TimeUp:
                    return _timeUp;
                case SoundEffectName.Pass:
                    return _pass;
                case SoundEffectName.Sigh:
                    return _sigh;
                case SoundEffectName.RandomLornetia:
                    return _lornetiaVoices[Random.Range(0, _lornetiaVoices.Length)];
                default:
                    return null;
            }
        }

        /// <summary>
        /// Stops a running fade, so the newest fade always wins.
        /// </summary>
        private void Fade(float targetVolume)
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
            }
            _fadeCoroutine = StartCoroutine(FadeRoutine(targetVolume));
        }

        private IEnumerator FadeRoutine(float targetVolume)
        {
            var startVolume = _music.volume;
            var time = 0f;
            while (time < _fadeDuration)
            {
                time += Time.deltaTime;
                _music.volume = Mathf.Lerp(startVolume, targetVolume, time / _fadeDuration);
                yield return new WaitForEndOfFrame();
            }

            _music.volume = targetVolume;
            _fadeCoroutine = null;
        }
    }
}
