// Stand-in for Unity's UnityEngine.Ping (no ICMP here): nothing is sent, so no answer comes and the ping is
// never done (as Unity's ping that gets no answer); its time stays -1.
namespace UnityEngine
{
    public sealed class Ping
    {
        public Ping(string address) { ip = address; }
        public string ip { get; }
        public bool isDone => false;
        public int time => -1;
    }
}
