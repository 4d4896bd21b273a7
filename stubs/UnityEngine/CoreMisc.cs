// Stand-in for UnityEngine: Time, Debug, Resources, scripting attributes, Sprite, and the SceneManagement / Profiling / Serialization namespaces.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        public static float time => (float)s_Time;
        // Every step is 1/50 s.
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
        internal static void Advance() => s_Time += fixedDeltaTime;
        internal static void Reset() => s_Time = 0;
    }

    public static class Random
    {
        static System.Random s_Rng = new(1);
        internal static void Reset() => s_Rng = new(1);
        public static float value => (float)s_Rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_Rng.Next(min, max);
    }

    public static class Debug
    {
        static void Write(string prefix, object message) => Console.WriteLine(prefix + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogException(Exception e) { StubEngine.Exceptions.Add(e); Write("[Exception] ", e); }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
    public sealed class Sprite : Object { }

    public static class Resources
    {
        // Every live object, inactive ones and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Life.All<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder(int order) : Attribute { public int order { get; } = order; }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute(string oldName) : Attribute { public string oldName { get; } = oldName; }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public GameObject[] GetRootGameObjects() => Life.All<GameObject>().Where(g => g.transform.m_Parent == null).ToArray();
    }
    public static class SceneManager { public static Scene GetActiveScene() => default; }
}
