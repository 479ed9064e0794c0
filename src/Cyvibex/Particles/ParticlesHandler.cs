/*
 * Sweeps a child particle emitter across the screen: StartHorizontalEmission places the object at
 * x 0 and starts emitting, and Update then moves it right until it passes half the screen width.
 */
using UnityEngine;

using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.Particles
{
    public class ParticlesHandler : MonoBehaviour
    {
        CustomParticles emitter = null;
        Vector3 pos;
        float halfScreenWidth;

        void Awake()
        {
            halfScreenWidth = CyvibexController.ScreenWidth / 2f;
            emitter = gameObject.GetComponentInChildren<CustomParticles>();
        }

        void Update()
        {
            // The speed is 400 units per second whatever the frame rate; with a half width of 960,
            // the sweep stops after 2.4 s.
            float movement = Time.deltaTime * 400;

            pos.x += movement;

            // Past the edge, the position is no longer applied, but pos.x keeps growing and Stop
            // is called every frame.
            if (pos.x > halfScreenWidth) emitter.Stop();
            else transform.position = pos;
        }

        public void StartHorizontalEmission()
        {
            StartHorizontalEmission(0);
        }

        public void StartHorizontalEmission(float posY)
        {
            pos = transform.position;
            pos.x = 0;
            pos.y = posY;

            transform.position = pos;
            emitter.Play();
        }
    }
}
