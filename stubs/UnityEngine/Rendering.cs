// Stand-in for the game engine: what renderers, animators and particles show, kept in plain
// properties for the host to read. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> _integers = new Dictionary<string, int>();

        public void SetInteger(string name, int value) => _integers[name] = value;

        public int GetInteger(string name) => _integers.TryGetValue(name, out var value) ? value : 0;
    }

    public class Renderer : Component
    {
        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class MeshFilter : Component { }

    public class TextMesh : Component
    {
        public string text { get; set; }
    }

    /// <summary>Only the layer "Default" (id 0) is set up.</summary>
    public static class SortingLayer
    {
        public static bool IsValid(int id) => id == 0;

        public static int NameToID(string name) => name == "Default" ? 0 : -1;
    }

    public class ParticleSystem : Component
    {
        private float _rateOverDistanceMultiplier = 1f;

        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Particles emitted so far (none die in the stand-in).</summary>
        public int particleCount { get; private set; }

        public void Emit(int count) => particleCount += count;

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public float rateOverDistanceMultiplier
            {
                get => _system._rateOverDistanceMultiplier;
                set => _system._rateOverDistanceMultiplier = value;
            }
        }
    }
}
