/*
 * Shown on a solved task for a short while, then hidden again.
 */
using System.Collections;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    public class SuccessEffect : MonoBehaviour
    {
        [SerializeField]
        private float _duration = 0.5f;

        /// <summary>
        /// A new call restarts the duration. The object is activated first, as an inactive object
        /// runs no coroutines.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
            StopAllCoroutines();
            StartCoroutine(HideAfterDuration());
        }

        private IEnumerator HideAfterDuration()
        {
            yield return new WaitForSeconds(_duration);

            gameObject.SetActive(false);
        }
    }
}
