/*
 * The message overlay of the ad removal by key. Its close button is shown only when the overlay
 * may be closed, which it may not while the keyboard is open.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    public class AdRemovingOverlay : MonoBehaviour
    {
        [SerializeField]
        private Text _message = null;

        [SerializeField]
        private GameObject _closeButton = null;

        public void SetMessage(string message)
        {
            _message.text = message;
        }

        public void Show(bool closable)
        {
            gameObject.SetActive(true);
            _closeButton.SetActive(closable);
        }
    }
}
