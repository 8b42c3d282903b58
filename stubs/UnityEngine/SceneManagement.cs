// Stand-in for Unity's UnityEngine.SceneManagement: the active scene, and loading one by name through the player.
namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public string name { get; }
        internal Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        internal static Scene active;
        public static Scene GetActiveScene() { return active; }
        /// <summary>
        /// The scene is active at once here, while Unity finishes the load in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) { PlayerLoop.Load(sceneName); }
    }
}
