/*
 * Shows the elapsed part of the open task's time as the fill of an image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    public class Progressbar : MonoBehaviour
    {
        [SerializeField]
        private Image _fill = null;

        /// <summary>
        /// 0 is empty, 1 is full.
        /// </summary>
        public float Progress
        {
            set { _fill.fillAmount = value; }
        }
    }
}
