// Stand-in for Unity's UnityEngine.SceneManagement (no scene files here): the app's files only import the
// namespace and call none of its members, so SceneManager is empty.
namespace UnityEngine.SceneManagement
{
	public static class SceneManager { }
}
