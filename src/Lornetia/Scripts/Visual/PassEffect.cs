/*
 * The effect shown while the ducks pass: it fades in and out again as the pass progresses.
 */
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class PassEffect : MonoBehaviour
    {
        /// <summary>
        /// Set before the object is first activated, so the renderer is looked up here rather
        /// than in Awake.
        /// </summary>
        public float Progress
        {
            set
            {
                var spriteRenderer = GetComponent<SpriteRenderer>();
                var color = spriteRenderer.color;
                spriteRenderer.color = new Color(color.r, color.g, color.b, Mathf.Sin(value * Mathf.PI));
            }
        }
    }
}
