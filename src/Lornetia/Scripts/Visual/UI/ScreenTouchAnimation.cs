using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.UI
{
    public class ScreenTouchAnimation : MonoBehaviour {}
}
