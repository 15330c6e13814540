// Stand-in for UnityEngine's clock, keyboard, physics queries and navmesh links. The host sets the
// clock and the keys each frame; Physics finds the colliders placed in the scene.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get => unscaledTime; }
        public static float deltaTime { get => unscaledDeltaTime; }
        public static float realtimeSinceStartup { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadMinus = 269, KeypadPlus = 270, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10
    }

    public static class Input
    {
        /// <summary>the keys that went down this frame; the host fills it from its script.</summary>
        public static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public class Collider : Component
    {
        public float radius { get; set; } = .5f;
    }

    public static class Physics
    {
        /// <summary>the active colliders whose sphere of radius reaches the one given.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius).ToArray();
    }
}

namespace UnityEngine.AI
{
    public sealed class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
    }
}
