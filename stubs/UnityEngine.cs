// Stand-in for the engine (UnityEngine), which no package registry here serves: game objects with their
// components, and the clock that the host's frame loop advances.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        /// <summary>Creates the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
                if (component is T found) return found;
            return null;
        }

        /// <summary>Calls the named method, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in _components.ToArray()) Invoke(component, methodName);
        }

        private static void Invoke(Component component, string methodName)
        {
            component.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)
                ?.Invoke(component, null);
        }
    }

    public sealed class Sprite : Object
    {
    }

    public static class Time
    {
        /// <summary>Length of the current frame in seconds; set by the host's frame loop.</summary>
        public static float unscaledDeltaTime { get; set; }

        /// <summary>Seconds since the start; advanced by the host's frame loop.</summary>
        public static float realtimeSinceStartup { get; set; }
    }
}
