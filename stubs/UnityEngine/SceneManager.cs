// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes are only recorded by name.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        // Host only: the names loaded so far. Single clears the list first.
        public static readonly List<string> loadedScenes = new List<string>();

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) loadedScenes.Clear();
            loadedScenes.Add(sceneName);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation { isDone = true };
        }
    }
}
