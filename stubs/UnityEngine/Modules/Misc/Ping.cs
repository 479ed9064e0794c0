// Stand-in for Unity's UnityEngine.Ping (no ICMP here): finishes at once with no answer (time -1).
namespace UnityEngine
{
    public sealed class Ping
    {
        public Ping(string address) { ip = address; }
        public string ip { get; }
        public bool isDone => true;
        public int time => -1;
    }
}
