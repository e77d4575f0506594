// Stand-in for Unity's engine, not the engine: declarations only, with empty bodies, of the part of its API that the
// example and the tests use. The old members stay, marked obsolete "(UnityUpgradable)" as the engine marks what its updater handles.
using System;

namespace UnityEngine
{
    public class Object
    {
    }

    public class Component : Object
    {
        /// <summary>
        /// Always null in this stub, unlike Unity, where it gives the GameObject the component is
        /// attached to.
        /// </summary>
        public GameObject gameObject { get { return null; } }

        /// <summary>
        /// Always default(T) here; Unity returns the attached component of that type, or null when
        /// there is none.
        /// </summary>
        public T GetComponent<T>() { return default(T); }

        [Obsolete("Component.rigidbody is gone: call GetComponent<Rigidbody>() (UnityUpgradable)", true)]
        public Component rigidbody { get { return null; } }

        [Obsolete("AddComponent by name is gone: call gameObject.AddComponent<T>() (UnityUpgradable)", true)]
        public Component AddComponent(string className) { return null; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        /// <summary>
        /// Returns null without adding anything, unlike Unity, which adds a new T to the GameObject
        /// and returns it.
        /// </summary>
        public T AddComponent<T>() where T : Component { return null; }

        [Obsolete("AddComponent by name is gone: call AddComponent<T>() (UnityUpgradable)", true)]
        public Component AddComponent(string className) { return null; }

        [Obsolete("GetActive() is gone: read activeSelf (UnityUpgradable)", true)]
        public bool GetActive() { return false; }

        public bool activeSelf { get { return false; } }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; }

        [Obsolete("sleepVelocity is gone: use sleepThreshold (UnityUpgradable)", true)]
        public float sleepVelocity { get; set; }

        public float sleepThreshold { get; set; }

        [Obsolete("isSleeping is gone: call IsSleeping() (UnityUpgradable)", true)]
        public bool isSleeping { get { return false; } }

        public bool IsSleeping() { return false; }

        [Obsolete("GetGravity() is gone: read Physics.gravity (UnityUpgradable)", true)]
        public static float GetGravity() { return 0; }

        [Obsolete("AttachTo(joint) is gone: call joint.Attach(body) (UnityUpgradable)", true)]
        public void AttachTo(Joint joint) { }

        [Obsolete("SetDensity(density) is gone and has no replacement (UnityUpgradable)", true)]
        public void SetDensity(float density) { }

        [Obsolete("AddForce(force, mode) is gone: call AddForce(force) (UnityUpgradable)", true)]
        public void AddForce(float force, float mode) { }

        public void AddForce(float force) { }

        [Obsolete("Wake(reason) is gone: call the extension WakeUp(reason) (UnityUpgradable)", true)]
        public void Wake(string reason) { }
    }

    public class Joint : Component
    {
        public void Attach(Rigidbody body) { }
    }

    public static class Physics
    {
        public static float gravity { get { return 0; } }
    }

    [Obsolete("GUIText is gone: use UnityEngine.UI.Text (UnityUpgradable)", true)]
    public class GUIText : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
    }
}

namespace UnityEngine.Playables
{
    public class Playable
    {
    }
}

namespace UnityEngine.Extensions
{
    public static class RigidbodyExtensions
    {
        public static void WakeUp(this Rigidbody body, string reason) { }
    }
}

namespace UnityEngineInternal
{
    public static class APIUpdaterRuntimeServices
    {
        public static UnityEngine.Component AddComponent(UnityEngine.GameObject gameObject, string callSite, string name) { return null; }
    }
}
