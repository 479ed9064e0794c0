/*
 * Wraps the camera that was `Camera.main` when the class was first used, captured once in the
 * static constructor. Every instance forwards to that same shared camera. If the main camera is
 * replaced later, the wrapper keeps using the old one.
 */
using UnityEngine;

public class CameraS
{
	static Camera _camera;
	static CameraS()
	{
		_camera = Camera.main;
	}

	public Color backgroundColor
	{
		get
		{
			// Only the colour getter and setter check for a missing camera. A missing camera reads
			// as `Color.clear`, and writes are dropped.
			if (_camera != null) return _camera.backgroundColor;
			else return Color.clear;
		}

		set
		{
			if (_camera != null) _camera.backgroundColor = value;
		}
	}

	/// <summary>
	/// Unlike `backgroundColor`, the other members access `_camera` without a check.
	/// </summary>
	public Transform transform { get { return _camera.transform; } }

	public float orthographicSize { get { return _camera.orthographicSize; } }

	public T GetComponent<T>() { 
		return _camera.gameObject.GetComponent<T> (); 
	}

	public float aspect
	{
		get
		{
			// The aspect comes from the controller's screen size, not from the camera;
			// `unSafeAspect` gives the camera's own value.
			return CyvibexController.ScreenWidth / CyvibexController.ScreenHeight;
		}
	}
	
	public float unSafeAspect
	{
		get
		{
			return _camera.aspect;
		}
	}

	public Ray ScreenPointToRay(Vector3 position){
		return _camera.ScreenPointToRay (position);
	}


	public Vector3 ScreenToWorldPoint(Vector3 position){
		return _camera.ScreenToWorldPoint (position);
	}

	public Vector3 WorldToScreenPoint(Vector3 position){
		return _camera.WorldToScreenPoint (position);
	}

	public Vector3 ScreenToViewportPoint(Vector3 position){
		return _camera.ScreenToViewportPoint (position);
	}

	public void Render(){
		_camera.Render ();
	}

	public bool orthographic {
		get { 
			return _camera.orthographic;
		} 
	}

	public RenderTexture targetTexture
	{
		get { return _camera.targetTexture; }
		set { _camera.targetTexture = value; }
	}

}
