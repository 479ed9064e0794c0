// Stand-in for Unity's UnityEngine.ParticleSystem and ParticleSystemRenderer (no renderer here): a plain
// component that remembers whether it plays and the module settings written to it; no particles exist.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        bool playing;
        bool emissionEnabled = true;
        MinMaxGradient trailColor = new MinMaxGradient(Color.white);

        public void Play() => playing = true;
        public void Stop() => playing = false;

        public EmissionModule emission => new EmissionModule(this);
        public TrailModule trails => new TrailModule(this);

        // Module views write through to their system, as in Unity.
        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient colorOverLifetime { get => system.trailColor; set => system.trailColor = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; }
            public Color color { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
