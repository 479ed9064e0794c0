// Stand-in helper for Firebase Realtime Database (no server here): the in-memory tree of one database, shared
// by the whole process, and its listeners. After every write each listener whose path overlaps the written one
// compares what its query sees now with what it saw before and fires its events through EngineLoop.Post.
using System;
using System.Collections.Generic;

namespace Firebase.Database
{
    internal enum ListenKind { Value, ChildAdded, ChildChanged, ChildRemoved }

    internal sealed class DbStore
    {
        readonly object sync = new object();
        readonly Dictionary<string, object> data = new Dictionary<string, object>();
        // The ".info" branch: this in-process database is always reachable and its clock is this machine's.
        readonly Dictionary<string, object> info = new Dictionary<string, object> { { "connected", true }, { "serverTimeOffset", 0L } };
        readonly List<Listener> listeners = new List<Listener>();

        sealed class Listener
        {
            internal Query Query;
            internal ListenKind Kind;
            internal Delegate Handler;
            internal bool Active = true;
            internal object LastNode;
            internal List<KeyValuePair<string, object>> LastChildren;
        }

        // EngineLoop.Reset: an empty tree and no listeners.
        internal void Clear()
        {
            lock (sync)
            {
                data.Clear();
                foreach (Listener l in listeners) l.Active = false;
                listeners.Clear();
            }
        }

        // ---- reading

        object Find(string[] path)
        {
            object node = data;
            int start = 0;
            if (path.Length > 0 && path[0] == ".info")
            {
                node = info;
                start = 1;
            }
            for (int i = start; i < path.Length && node != null; i++)
                node = node is Dictionary<string, object> dict && dict.TryGetValue(path[i], out object child) ? child : null;
            return node is Dictionary<string, object> d && d.Count == 0 ? null : node;
        }

        // The children a query sees, in its order (a copy).
        List<KeyValuePair<string, object>> Children(Query q)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (!(Find(q.Path) is Dictionary<string, object> dict))
                return result;
            foreach (string key in DbValue.SortedKeys(dict))
                result.Add(new KeyValuePair<string, object>(key, DbValue.Clone(dict[key])));
            if (!q.IsFiltered)
                return result;
            // Ordered by the value of a child (or, without OrderByChild, by priority, which nothing here sets),
            // ties by key; then the StartAt/EndAt range, then the last N.
            var order = new Dictionary<string, object>();
            foreach (var pair in result)
            {
                object v = null;
                if (q.OrderChild != null)
                {
                    v = pair.Value;
                    foreach (string seg in q.OrderChild)
                        v = v is Dictionary<string, object> d && d.TryGetValue(seg, out object c) ? c : null;
                }
                order[pair.Key] = v;
            }
            result.RemoveAll(p => (q.HasStart && DbValue.CompareOrderValues(order[p.Key], q.Start) < 0)
                               || (q.HasEnd && DbValue.CompareOrderValues(order[p.Key], q.End) > 0));
            result.Sort((a, b) =>
            {
                int c = DbValue.CompareOrderValues(order[a.Key], order[b.Key]);
                return c != 0 ? c : DbValue.CompareKeys(a.Key, b.Key);
            });
            if (q.Last >= 0 && result.Count > q.Last)
                result.RemoveRange(0, result.Count - q.Last);
            return result;
        }

        internal DataSnapshot Snapshot(Query q)
        {
            lock (sync)
                return MakeSnapshot(q, Current(q, out var children), children);
        }

        // What a query sees as one node (a copy), and its children in query order.
        object Current(Query q, out List<KeyValuePair<string, object>> children)
        {
            children = Children(q);
            if (!q.IsFiltered)
                return DbValue.Clone(Find(q.Path));
            if (children.Count == 0)
                return null;
            var node = new Dictionary<string, object>();
            foreach (var pair in children)
                node[pair.Key] = pair.Value;
            return node;
        }

        static DataSnapshot MakeSnapshot(Query q, object node, List<KeyValuePair<string, object>> children)
        {
            var keys = new List<string>();
            foreach (var pair in children)
                keys.Add(pair.Key);
            return new DataSnapshot(q.Reference, node, keys);
        }

        // ---- writing

        // Applies all the writes (path, value set there; null removes) at once, then lets the listeners look.
        internal void Write(List<KeyValuePair<string[], object>> writes)
        {
            var fire = new List<Action>();
            lock (sync)
            {
                foreach (var w in writes)
                    if (w.Key.Length > 0 && w.Key[0] == ".info")
                        throw new ArgumentException("The .info branch cannot be written");
                foreach (var w in writes)
                    Set(w.Key, w.Value);
                foreach (Listener l in listeners)
                    foreach (var w in writes)
                        if (Overlaps(l.Query.Path, w.Key))
                        {
                            Compare(l, fire);
                            break;
                        }
            }
            foreach (Action a in fire)
                UnityEngine.EngineLoop.Post(a);
        }

        void Set(string[] path, object node)
        {
            if (path.Length == 0)
            {
                data.Clear();
                if (node is Dictionary<string, object> all)
                    foreach (var pair in all)
                        data[pair.Key] = pair.Value;
                return;
            }
            var parents = new List<Dictionary<string, object>> { data };
            Dictionary<string, object> dict = data;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(dict.TryGetValue(path[i], out object child) && child is Dictionary<string, object> next))
                {
                    if (node == null)
                        return;
                    next = new Dictionary<string, object>();
                    dict[path[i]] = next;
                }
                dict = next;
                parents.Add(dict);
            }
            if (node == null)
                dict.Remove(path[path.Length - 1]);
            else
                dict[path[path.Length - 1]] = node;
            // An object left without children is gone, as in the real database.
            for (int i = parents.Count - 1; i > 0 && parents[i].Count == 0; i--)
                parents[i - 1].Remove(path[i - 1]);
        }

        static bool Overlaps(string[] a, string[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        // ---- listeners

        internal void Listen(Query q, ListenKind kind, Delegate handler)
        {
            if (handler == null)
                return;
            var l = new Listener { Query = q, Kind = kind, Handler = handler };
            var fire = new List<Action>();
            lock (sync)
            {
                listeners.Add(l);
                l.LastNode = Current(q, out l.LastChildren);
                // A new value listener hears the current value; a new ChildAdded listener hears every child.
                if (kind == ListenKind.Value)
                    fire.Add(Event(l, MakeSnapshot(q, DbValue.Clone(l.LastNode), l.LastChildren)));
                else if (kind == ListenKind.ChildAdded)
                    foreach (var pair in l.LastChildren)
                        fire.Add(Event(l, ChildSnapshot(q, pair.Key, pair.Value)));
            }
            foreach (Action a in fire)
                UnityEngine.EngineLoop.Post(a);
        }

        // Removes the listener with this handler added on the same path with the same query; failing that, one
        // added on the same path with another query (the app removes "ref.ChildAdded -= h" after adding it on
        // "ref.EndAt(..).LimitToLast(..)").
        internal void Unlisten(Query q, ListenKind kind, Delegate handler)
        {
            lock (sync)
            {
                Listener found = null;
                foreach (Listener l in listeners)
                    if (l.Kind == kind && Equals(l.Handler, handler) && string.Join("/", l.Query.Path) == string.Join("/", q.Path)
                        && (found == null || l.Query.Spec == q.Spec))
                        found = l;
                if (found == null)
                    return;
                found.Active = false;
                listeners.Remove(found);
            }
        }

        void Compare(Listener l, List<Action> fire)
        {
            object node = Current(l.Query, out var children);
            if (l.Kind == ListenKind.Value)
            {
                if (!DbValue.DeepEquals(node, l.LastNode))
                    fire.Add(Event(l, MakeSnapshot(l.Query, DbValue.Clone(node), children)));
            }
            else
            {
                var before = new Dictionary<string, object>();
                foreach (var pair in l.LastChildren)
                    before[pair.Key] = pair.Value;
                var now = new HashSet<string>();
                foreach (var pair in children)
                {
                    now.Add(pair.Key);
                    bool existed = before.TryGetValue(pair.Key, out object old);
                    if ((l.Kind == ListenKind.ChildAdded && !existed) ||
                        (l.Kind == ListenKind.ChildChanged && existed && !DbValue.DeepEquals(old, pair.Value)))
                        fire.Add(Event(l, ChildSnapshot(l.Query, pair.Key, pair.Value)));
                }
                if (l.Kind == ListenKind.ChildRemoved)
                    foreach (var pair in l.LastChildren)
                        if (!now.Contains(pair.Key))
                            fire.Add(Event(l, ChildSnapshot(l.Query, pair.Key, pair.Value)));
            }
            l.LastNode = node;
            l.LastChildren = children;
        }

        static DataSnapshot ChildSnapshot(Query q, string key, object node)
        {
            return new DataSnapshot(q.Reference.Child(key), DbValue.Clone(node), null);
        }

        static Action Event(Listener l, DataSnapshot snapshot)
        {
            return () =>
            {
                if (!l.Active)
                    return;
                if (l.Handler is EventHandler<ValueChangedEventArgs> onValue)
                    onValue(l.Query, new ValueChangedEventArgs(snapshot));
                else
                    ((EventHandler<ChildChangedEventArgs>)l.Handler)(l.Query, new ChildChangedEventArgs(snapshot));
            };
        }
    }
}
