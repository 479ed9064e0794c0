/*
 * Tracks the one live done bar through a static Instance and an isShowing flag; Awake sets them,
 * and Hide, DestroyGO or OnDestroy clear them.
 */
using UnityEngine;

/// <summary>The bar shown when a task is done; one at a time.</summary>
public class DoneBar : MonoBehaviour
{
	public static DoneBar Instance { get; private set; }
	public static bool IsInstance => Instance != null;
	public static bool isShowing { get; private set; }

	private void Awake()
	{
		Instance = this;
		isShowing = true;
	}

	public void Hide()
	{
		isShowing = false;
		gameObject.SetActive(false);
	}

	public static void DestroyGO()
	{
		isShowing = false;
		if (Instance != null) Destroy(Instance.gameObject);
		Instance = null;
	}

	private void OnDestroy()
	{
		// When a replaced bar is destroyed, this check leaves the newer Instance and its flag
		// alone.
		if (Instance != this) return;
		Instance = null;
		isShowing = false;
	}
}
