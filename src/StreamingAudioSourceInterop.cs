using System;
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

/// <summary>
/// An audio source for a lesson's audio that may still be streaming: it owns an AudioSource on the
/// host object, loads the clip from its URL (or takes the clip it is given) and can be reached by
/// its Id from a registry.
/// </summary>
public class StreamingAudioSourceInterop
{
	static readonly Dictionary<int, StreamingAudioSourceInterop> registry = new Dictionary<int, StreamingAudioSourceInterop>();
	static int nextId = 1;

	readonly AudioSource source;
	UnityWebRequest request;
	bool paused, played; // played: Play called and no Stop since, so a source no longer playing has played to the end
	Tweener fadeTween, segmentTween;

	public string Url { get; private set; }
	public int Id { get; private set; }
	public bool IsStream { get; private set; }

	public StreamingAudioSourceInterop(string url, GameObject host, bool isStream = false)
	{
		Url = url;
		IsStream = isStream;
		Id = nextId++;
		source = host.AddComponent<AudioSource>();
		source.playOnAwake = false;
		registry[Id] = this;
		if (!string.IsNullOrEmpty(url))
		{
			request = UnityWebRequestMultimedia.GetAudioClip(url, AudioTypeOf(url));
			((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = isStream;
			request.SendWebRequest();
		}
	}

	static AudioType AudioTypeOf(string url)
	{
		switch (Path.GetExtension(url.Split('?')[0]).ToLowerInvariant())
		{
			case ".ogg": return AudioType.OGGVORBIS;
			case ".wav": return AudioType.WAV;
			default: return AudioType.MPEG;
		}
	}

	// Takes the downloaded clip once the request is done (a clip set meanwhile is kept).
	void Poll()
	{
		if (request == null || !request.isDone) return;
		if (request.result == UnityWebRequest.Result.Success && source.clip == null)
			source.clip = DownloadHandlerAudioClip.GetContent(request);
		else if (request.result != UnityWebRequest.Result.Success)
			Debug.LogWarning("Audio not loaded from " + Url + ": " + request.error);
		request.Dispose();
		request = null;
	}

	public bool IsValid { get { return source != null; } }
	public bool isCanPlay { get { Poll(); return source != null && source.clip != null; } }

	public AudioClip clip
	{
		get { Poll(); return source != null ? source.clip : null; }
		set { if (source != null) source.clip = value; }
	}

	public float duration { get { var c = clip; return c != null ? c.length : 0f; } }
	public float time { get { return source == null ? 0f : played && !paused && !source.isPlaying ? duration : source.time; } set { if (source != null) source.time = value; } }
	public bool isPlaying { get { return source != null && source.isPlaying; } }
	public bool isPausing { get { return paused; } }
	public bool loop { get { return source != null && source.loop; } set { if (source != null) source.loop = value; } }
	public bool mute { get { return source != null && source.mute; } set { if (source != null) source.mute = value; } }
	public float volume { get { return source != null ? source.volume : 0f; } set { if (source != null) source.volume = value; } }
	public AudioMixerGroup outputGroup { get { return source != null ? source.outputAudioMixerGroup : null; } set { if (source != null) source.outputAudioMixerGroup = value; } }

	public void Play()
	{
		if (!isCanPlay) return;
		segmentTween?.Kill();
		paused = false;
		source.Play();
		played = true;
	}

	/// <summary>Plays the part from start to end (seconds).</summary>
	public void Play(float start, float end)
	{
		Play();
		if (!source.isPlaying) return;
		source.time = start;
		float length = Mathf.Max(0f, end - start);
		segmentTween = DOTween.To(() => 0f, x => { }, 1f, length).OnComplete(() => Stop());
	}

	public void Pause()
	{
		if (source == null || !source.isPlaying) return;
		source.Pause();
		paused = true;
	}

	public void UnPause()
	{
		if (source == null || !paused) return;
		paused = false;
		source.UnPause();
	}

	public void Stop()
	{
		segmentTween?.Kill();
		paused = played = false;
		if (source != null) source.Stop();
	}

	/// <summary>Moves the volume to endVolume over duration seconds, then calls onDone.</summary>
	public void DoFade(float endVolume, float duration, Action onDone = null)
	{
		fadeTween?.Kill();
		fadeTween = DOTween.To(() => volume, v => volume = v, endVolume, duration).OnComplete(() => onDone?.Invoke());
	}

	public void Destroy()
	{
		fadeTween?.Kill();
		segmentTween?.Kill();
		registry.Remove(Id);
		request?.Dispose();
		request = null;
		if (source != null) UnityEngine.Object.Destroy(source);
	}

	public static StreamingAudioSourceInterop GetById(int id)
	{
		StreamingAudioSourceInterop s;
		return registry.TryGetValue(id, out s) ? s : null;
	}

	public static void DestroyById(int id) { GetById(id)?.Destroy(); }
	public static void PauseById(int id) { GetById(id)?.Pause(); }
	public static void UnPauseById(int id) { GetById(id)?.UnPause(); }
}
