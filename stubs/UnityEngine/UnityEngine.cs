// Stand-in for the Unity engine's core API (UnityEngine.CoreModule): only the members that the game's scripts call,
// and PlayerLoop, the part of the Unity player that loads the game and steps its coroutines frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine) { PlayerLoop.Start(routine); }
    }

    public static class Application
    {
        // The game's version, as the player's settings hold it: the host sets it.
        public static string version { get; set; }
        // On macOS <bundle>/Contents: the folder above the running executable's.
        public static string dataPath { get; set; } =
            Path.GetDirectoryName(Path.GetDirectoryName(Environment.ProcessPath));
        internal static bool quit;
        public static void Quit() { quit = true; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return Math.Min(max, Math.Max(min, value)); }
        public static float Clamp(float value, float min, float max) { return Math.Min(max, Math.Max(min, value)); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public static Vector2 ClampMagnitude(Vector2 vector, float maxLength)
        {
            float length = (float)Math.Sqrt(vector.sqrMagnitude);
            return length > maxLength ? vector * (maxLength / length) : vector;
        }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return a + (b - a) * t;
        }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Also reads public properties, which Unity's JsonUtility ignores.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            try { return JsonSerializer.Deserialize<T>(json, Fields); }
            catch (JsonException caught) { throw new ArgumentException("JSON parse error: " + caught.Message); }
        }
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true here; in Unity isDone turns true only when the operation finishes.
        /// </summary>
        public virtual bool isDone { get { return true; } }
    }

    public static class PlayerLoop
    {
        private const string GameAssembly = "Assembly-CSharp";
        private static readonly List<IEnumerator> running = new List<IEnumerator>();
        private static Assembly game;

        // Loads the game on the first scene: macOS's libSystem maps to the stand-in built beside the player, and the
        // game's AfterSceneLoad methods run once the scene is active, as in the Unity player.
        internal static void Load(string scene)
        {
            SceneManager.active = new Scene(scene);
            if (game != null) return;
            game = Assembly.Load(GameAssembly);
            NativeLibrary.SetDllImportResolver(game, (name, assembly, path) =>
                name == "/usr/lib/libSystem.B.dylib"
                    ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libSystem.B.dylib"))
                    : IntPtr.Zero);
            foreach (var type in game.GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType ==
                        RuntimeInitializeLoadType.AfterSceneLoad)
                        method.Invoke(null, null);
        }

        internal static void Start(IEnumerator routine)
        {
            if (Step(routine)) running.Add(routine);
        }

        // Runs one frame: each coroutine goes on unless it waits on an operation that is not done.
        // False when no coroutine runs any more or the game has quit.
        public static bool Frame()
        {
            foreach (var routine in running.ToArray())
                if (!(routine.Current is AsyncOperation operation) || operation.isDone)
                    if (!Step(routine)) running.Remove(routine);
            if (running.Count == 0 || Application.quit) return false;
            Thread.Sleep(16);
            return true;
        }

        private static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception caught)
            {
                Console.Error.WriteLine(caught);
                return false;
            }
        }
    }
}
