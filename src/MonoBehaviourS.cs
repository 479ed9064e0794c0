/*
 * Passes Unity's mouse callbacks to virtual hooks that subclasses override. The public `Set*`
 * methods call the same hooks, so code can simulate clicks.
 */
using UnityEngine;
using Cyvibex.Common;

public class MonoBehaviourS : MonoBehaviour
{
	protected virtual void OnMouseDownS()
	{
	}

	void OnMouseDown()
	{
		OnMouseDownS();

		// Only a real mouse press keeps the device awake; a simulated press does so only under
		// `Settings.AutoTest`.
		NeverSleep.SetNeverSleep();
	}

	protected virtual void OnMouseUpS()
	{
	}

	void OnMouseUp()
	{
		OnMouseUpS();
	}

	protected virtual void OnMouseUpAsButtonS()
	{
	}

	void OnMouseUpAsButton()
	{
		OnMouseUpAsButtonS();
	}

	public void SetMouseDown()
	{
		OnMouseDownS ();
	}

	public void SetMouseUp()
	{
		OnMouseUpS();
	}

	public void SetMouseUpAsButton()
	{
		// Simulates a full click by calling the hooks in order: down, then up-as-button, then up.
		OnMouseDownS();
		OnMouseUpAsButtonS();
		OnMouseUpS();

		if (Settings.AutoTest)
		{
			NeverSleep.SetNeverSleep();
		}
	}
}
