/*
 * Declares a Unity component type that adds no fields or behaviour of its own.
 */
using UnityEngine;

namespace Assets.Utilities.HelperComponents
{
    public class ScreenshotTool : MonoBehaviour {}
}
