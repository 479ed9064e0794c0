// Stand-in for Unity's UnityEngine.SceneManagement (no scene files here): a scene has no content of its own;
// loading one destroys the previous scene's root objects that are not DontDestroyOnLoad.
using System;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene
	{
		public string name { get; internal set; }
		public bool isLoaded => name != null;
	}

	public static class SceneManager
	{
		static Scene active = new Scene { name = "Main" };
		public static event Action<Scene, LoadSceneMode> sceneLoaded;

		public static Scene GetActiveScene() => active;

		public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			if (mode == LoadSceneMode.Single)
				foreach (var go in GameObject.SceneObjects())
					if (go && go.transform.parent == null && !go.dontDestroyOnLoad) Object.Destroy(go);
			active = new Scene { name = sceneName };
			sceneLoaded?.Invoke(active, mode);
		}

		internal static void ResetScenes() => active = new Scene { name = "Main" };
	}
}
