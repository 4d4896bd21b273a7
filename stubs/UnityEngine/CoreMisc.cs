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
        /// <summary>
        /// Unity lets fixedDeltaTime be set; here it is fixed and cannot be changed.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        internal static void Advance() => s_Time += fixedDeltaTime;
        internal static void Reset() => s_Time = 0;
    }

    public static class Random { }

    public static class Debug
    {
        static void Write(string prefix, object message) => Console.WriteLine(prefix + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        /// <summary>
        /// Unlike Unity, each logged exception is also kept in StubEngine.Exceptions.
        /// </summary>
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
    public sealed class FormerlySerializedAsAttribute : Attribute { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
