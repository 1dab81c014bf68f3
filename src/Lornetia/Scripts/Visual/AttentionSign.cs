/*
 * Shows a one-time marker whose status is stored in PlayerPrefs under _key: 0 means shown but not
 * yet seen, and 1 means seen. Show writes 0 on first use and enables the image. HasBeenSeen writes
 * 1 and deactivates the object. Awake restores either state when the object loads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Visual
{
    public class AttentionSign : MonoBehaviour
    {
        [SerializeField] private string _key;

        private Image _image;

        public void Show()
        {
            // An object that is active in the hierarchy has already run Awake, so _image is set by
            // this point.
            if(!gameObject.activeInHierarchy || string.IsNullOrEmpty(_key))
            {
                return;
            }

            if (!PlayerPrefs.HasKey(_key))
            {
               PlayerPrefs.SetInt(_key, 0);
               PlayerPrefs.Save();
            }

            _image.enabled = true;
        }

        public void HasBeenSeen()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            PlayerPrefs.SetInt(_key, 1);
            PlayerPrefs.Save();
            gameObject.SetActive(false);
        }

        private void Awake()
        {
            // && binds tighter than ||, so the object hides when the key is empty or is already
            // stored as 1.
            if (string.IsNullOrEmpty(_key) || PlayerPrefs.HasKey(_key) && PlayerPrefs.GetInt(_key) == 1)
            {
                gameObject.SetActive(false);
            }

            _image = GetComponent<Image>();
            // A key that is missing, or stored as 1, leaves the image hidden.
            _image.enabled = PlayerPrefs.HasKey(_key) && PlayerPrefs.GetInt(_key) == 0;
        }
    }
}
