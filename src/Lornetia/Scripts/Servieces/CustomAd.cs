/*
 * Shows and hides in-scene banner and interstitial objects, with each container optional and both
 * hidden in Awake. An interstitial keeps the caller's completion callback until RemoveInterstitial
 * hides it and runs that callback once.
 */
using System;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Servieces
{
    public class CustomAd : MonoBehaviour
    {
        [SerializeField] private GameObject _bannerContainer = null;
        [SerializeField] private GameObject _interstitialContainer = null;
        /// <summary>
        /// Completion callback of the interstitial now on screen; it is null when none is pending.
        /// </summary>
        private Action _onDone = null;

        public void ShowBanner()
        {
            if (_bannerContainer == null) return;
            _bannerContainer.SetActive(true);
        }

        public void RemoveBanner()
        {
            if (_bannerContainer == null) return;
            _bannerContainer.SetActive(false);
        }

        /// <summary>
        /// Without a container, done runs at once, so the caller still gets its completion. A
        /// second call before RemoveInterstitial replaces the stored callback, and only the newer
        /// one runs.
        /// </summary>
        public void ShowInterstitial(Action done)
        {
            if (_interstitialContainer == null)
            {
                done();
                return;
            }
            _interstitialContainer.SetActive(true);
            _onDone = done;
        }

        public void RemoveInterstitial()
        {
            if (_interstitialContainer != null)
            {
                _interstitialContainer.SetActive(false);
            }
            // The callback is cleared after it runs, so a repeated RemoveInterstitial does not run
            // it again.
            if (_onDone != null)
            {
                _onDone();
                _onDone = null;
            }
        }

        private void Awake()
        {
            if (_bannerContainer != null) _bannerContainer.SetActive(false);
            if (_interstitialContainer != null) _interstitialContainer.SetActive(false);
        }
    }
}
