// Stand-in for the host: Unity's runtime services (Time, Application, Screen, Cursor, Input, Debug, Resources)
// and the physics queries. Time advances with the host's frame loop; there is no physics world: a ray meets what
// stubs/Game/Sight.cs and stubs/Game/Aim.cs reckon it meets, a capsule what Aim reckons; the other queries find nothing.
using System;
using System.Linq;
using ALIVE.Stubs;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only when the host calls Advance once per frame with its real clock. Input and
    /// Physics pass their questions to the game stubs Person and Aim, so a script sees keys and
    /// hits only as those report them.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Engine.Realtime;

        /// <summary>
        /// The first call gives a zero delta, and later deltas are the whole gap between calls with
        /// no cap like Unity's Time.maximumDeltaTime, so a long stall arrives as one large step.
        /// </summary>
        internal static void Advance(double realtime)
        {
            float now = (float)realtime;
            unscaledDeltaTime = frameCount == 0 ? 0f : now - unscaledTime;
            unscaledTime = now;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        /// <summary>True on a dedicated server; the host sets it at start.</summary>
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string version => "stand-in";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>Asked before quitting; any false keeps the application running.</summary>
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        /// <summary>Set by Quit; the host's frame loop ends when it is.</summary>
        public static bool QuitAsked { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            var asked = wantsToQuit;
            if (asked != null && asked.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            QuitAsked = true;
            quitting?.Invoke();
        }

        /// <summary>A URL is written to the console: the stand-in opens no browser.</summary>
        public static void OpenURL(string url) => System.Console.WriteLine("[Info   : Unity] OpenURL " + url);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        // A script's key goes down and comes up within one frame.
        public static bool GetKey(KeyCode key) => Person.KeyDown(key);
        public static bool GetKeyDown(KeyCode key) => Person.KeyDown(key);
        public static bool GetMouseButton(int button) => Person.KeyDown(KeyCode.Mouse0 + button) || Aim.ButtonDown(button);
        public static bool GetMouseButtonDown(int button) => Person.KeyDown(KeyCode.Mouse0 + button) || Aim.ButtonDown(button);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Info   : Unity] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning: Unity] " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("[Error  : Unity] " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().Where(o => o).ToArray();
        /// <summary>
        /// Every path gives null, where Unity loads the asset from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    /// <summary>No physics world runs in the stand-in: a ray meets the world's objects (stubs/Game/Sight.cs) and its ground, and a capsule its colliders (stubs/Game/Aim.cs); the rest meet nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Aim.Cast(origin, direction, maxDistance, layerMask, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Aim.Cast(origin, direction, maxDistance, layerMask, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Aim.Cast(origin, direction, maxDistance, -1, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Aim.Cast(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Aim.Cast(ray.origin, ray.direction, maxDistance, layerMask, out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => Aim.Overlaps(start, end, radius, layerMask);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Aim.Overlaps(start, end, radius, layerMask);
        public static Collider[] OverlapSphere(Vector3 position, float radius) => Array.Empty<Collider>();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Array.Empty<Collider>();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Array.Empty<Collider>();
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; set; }
        /// <summary>
        /// Unlike Unity, whose setter normalizes, a direction assigned here is kept as given; only
        /// the constructor normalizes.
        /// </summary>
        public Vector3 direction { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicsMaterial material { get; set; }
    }

    public class PhysicsMaterial : Object { }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The value is only kept as set: nothing integrates it, so unlike Unity the body does not
        /// move.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>Keeps the values it is given and the triggers fired; no animation plays. Its controller's parameters
    /// are the body's (a player's: stubs/Game/Start.cs).</summary>
    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _values = new System.Collections.Generic.Dictionary<string, object>();
        internal AnimatorControllerParameter[] m_parameters = Array.Empty<AnimatorControllerParameter>();
        internal readonly System.Collections.Generic.List<string> m_fired = new System.Collections.Generic.List<string>();

        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

        public void SetTrigger(string name)
        {
            _values[name] = true;
            m_fired.Add(name);
        }
        public void ResetTrigger(string name) => _values.Remove(name);
        public void SetBool(string name, bool value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInteger(string name, int value) => _values[name] = value;
        public bool GetBool(string name) => _values.TryGetValue(name, out var v) && v is bool b && b;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public int GetInteger(string name) => _values.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void Update(float deltaTime) { }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// This is always false, even after Play, where Unity reports true while the clip plays.
        /// </summary>
        public bool isPlaying => false;
        public void Play() { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        // Nothing is heard: the log says what would be.
        public void PlayOneShot(AudioClip clip, float volumeScale) => Debug.Log("[Sound] " + clip?.name + " at " + volumeScale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
    }
}
