/*
 * Declares a Unity component type that adds no fields or behaviour of its own.
 */
using UnityEngine;

namespace Puzzle.Scripts.Data.Text
{
    public class DialogueSystem : MonoBehaviour {}
}
