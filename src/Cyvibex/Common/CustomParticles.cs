using UnityEngine;

namespace Cyvibex.Common
{
	/// <summary>
	/// A particle emitter of one texture with presets for the app's effects (flying stars, smoke, the
	/// verify glow of an icon). The settings are kept here and handed to the particle system on Play.
	/// </summary>
	public class CustomParticles : MonoBehaviour
	{
		ParticleSystem _system;
		ParticleSystemRenderer _renderer;
		float _stopAt = -1f;

		public float duration = 1f;
		public int minParticles = 10;
		public float minSpeed = 50f, maxSpeed = 100f;
		public int rateOverTime = 10;
		public Color startColor = Color.white, endColor = Color.white;
		public Vector2 emitArea = Vector2.zero;
		public bool loop;

		/// <summary>An emitter under the parent drawing the texture at the Resources path.</summary>
		public static CustomParticles CreateInstance(Transform parent, string texturePath)
		{
			var go = new GameObject("CustomParticles");
			go.transform.SetParent(parent, false);
			var p = go.AddComponent<CustomParticles>();
			p._system = go.AddComponent<ParticleSystem>();
			p._renderer = go.AddComponent<ParticleSystemRenderer>();
			p._renderer.material = new Material(Shader.Find("Particles/Standard Unlit"));
			p._renderer.material.mainTexture = Resources.Load<Texture2D>(texturePath);
			p.Stop();
			return p;
		}

		public void SetProperties(float duration, int minParticles, float minSpeed, float maxSpeed, int rateOverTime)
		{
			this.duration = duration;
			this.minParticles = minParticles;
			this.minSpeed = minSpeed;
			this.maxSpeed = maxSpeed;
			this.rateOverTime = rateOverTime;
		}

		public void SetColors(Color start, Color end)
		{
			startColor = start;
			endColor = end;
			_renderer.material.color = start;
			var trails = _system.trails;
			trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(end);
		}

		/// <summary>Stars flying sideways across the screen.</summary>
		public void PresetHorizontalFlyingStars()
		{
			SetProperties(2f, 20, 300f, 600f, 20);
			emitArea = new Vector2(0f, CyvibexController.ScreenHeight * 0.5f);
			SetColors(Color.white, new Color(1f, 0.9f, 0.3f, 0f));
		}

		/// <summary>A short burst of stars flying out from the point.</summary>
		public void PresetFlyStars()
		{
			SetProperties(1f, 15, 100f, 300f, 0);
			emitArea = Vector2.zero;
			SetColors(Color.white, new Color(1f, 1f, 1f, 0f));
		}

		/// <summary>Slow grey puffs rising.</summary>
		public void PresetSmoke()
		{
			SetProperties(1.5f, 8, 20f, 60f, 6);
			emitArea = Vector2.one * CyvibexController.padding;
			SetColors(new Color(0.8f, 0.8f, 0.8f, 0.6f), new Color(0.8f, 0.8f, 0.8f, 0f));
		}

		/// <summary>A glow of small stars around the edge of an icon of the size, repeating.</summary>
		public void PresetIconVerifyEffect(Vector2 iconSize)
		{
			SetProperties(1f, 12, 10f, 30f, 12);
			emitArea = iconSize;
			loop = true;
			SetColors(new Color(1f, 0.95f, 0.6f, 1f), new Color(1f, 0.95f, 0.6f, 0f));
		}

		public void Play()
		{
			var emission = _system.emission;
			emission.enabled = true;
			_system.Play();
			_stopAt = !loop && duration > 0f ? Time.time + duration : -1f;
		}

		private void Update()
		{
			if (_stopAt >= 0f && Time.time >= _stopAt) Stop();
		}

		public void Stop()
		{
			var emission = _system.emission;
			emission.enabled = false;
			_system.Stop();
			_stopAt = -1f;
		}
	}
}
