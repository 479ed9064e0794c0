// Stand-in for Firebase Realtime Database's FirebaseDatabase, Query and DatabaseReference (no server here): the
// references read and write the process-wide in-memory tree of DbStore; tasks complete at once and listeners
// fire during the next frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Firebase.Database
{
    /// <summary>
    /// References are path arrays over one shared DbStore. Every filter call copies the query
    /// before changing it, so earlier queries stay as they were. Adding or removing an event
    /// handler calls DbStore.Listen or DbStore.Unlisten with the query as it stands.
    /// </summary>
    public sealed class FirebaseDatabase
    {
        static FirebaseDatabase defaultInstance;

        FirebaseDatabase(string url)
        {
            Url = url;
        }

        internal readonly DbStore Store = new DbStore();
        internal string Url { get; }

        public static FirebaseDatabase DefaultInstance
        {
            get
            {
                // Unlike the real property, which takes its URL from the default app's settings,
                // this one always uses a fixed local URL. Its first use also hooks the store's
                // Clear to EngineLoop.OnReset, so a reset empties the tree and drops every
                // listener.
                if (defaultInstance == null)
                {
                    defaultInstance = new FirebaseDatabase("https://in-memory-database.local");
                    UnityEngine.EngineLoop.OnReset += defaultInstance.Store.Clear;
                }
                return defaultInstance;
            }
        }

        public DatabaseReference RootReference => new DatabaseReference(this, new string[0]);

        public DatabaseReference GetReference(string path)
        {
            return new DatabaseReference(this, DbValue.SplitPath(path));
        }

        // The tree lives in memory for the whole process; there is no disk cache to switch on.
        public void SetPersistenceEnabled(bool enabled)
        {
        }
    }

    public class Query
    {
        internal readonly FirebaseDatabase Database;
        internal readonly string[] Path;
        internal string[] OrderChild;
        internal bool HasStart, HasEnd;
        internal object Start, End;
        internal int Last = -1;

        internal Query(FirebaseDatabase database, string[] path)
        {
            Database = database;
            Path = path;
        }

        internal bool IsFiltered => OrderChild != null || HasStart || HasEnd || Last >= 0;

        // Identifies the query's ordering and filters (to match a listener when it is removed).
        internal string Spec => string.Join("/", OrderChild ?? new string[0]) + "|" + HasStart + Start + "|" + HasEnd + End + "|" + Last;

        public DatabaseReference Reference => new DatabaseReference(Database, Path);

        public Task<DataSnapshot> GetValueAsync()
        {
            return Task.FromResult(Database.Store.Snapshot(this));
        }

        // Everything is local already; there is nothing to keep in sync.
        public void KeepSynced(bool keepSynced)
        {
        }

        public Query OrderByChild(string path)
        {
            Query q = Copy();
            q.OrderChild = DbValue.SplitPath(path);
            return q;
        }

        public Query StartAt(double value) { return Bound(true, value); }
        public Query StartAt(string value) { return Bound(true, value); }
        public Query EndAt(double value) { return Bound(false, value); }
        public Query EndAt(string value) { return Bound(false, value); }

        public Query LimitToLast(int limit)
        {
            Query q = Copy();
            q.Last = limit;
            return q;
        }

        Query Bound(bool start, object value)
        {
            Query q = Copy();
            object v = value is double d ? DbValue.FromObject(d) : value;
            if (start) { q.HasStart = true; q.Start = v; }
            else { q.HasEnd = true; q.End = v; }
            return q;
        }

        Query Copy()
        {
            return new Query(Database, Path)
            {
                OrderChild = OrderChild, HasStart = HasStart, Start = Start, HasEnd = HasEnd, End = End, Last = Last
            };
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add { Database.Store.Listen(this, ListenKind.Value, value); }
            remove { Database.Store.Unlisten(this, ListenKind.Value, value); }
        }

        public event EventHandler<ChildChangedEventArgs> ChildAdded
        {
            add { Database.Store.Listen(this, ListenKind.ChildAdded, value); }
            remove { Database.Store.Unlisten(this, ListenKind.ChildAdded, value); }
        }

        public event EventHandler<ChildChangedEventArgs> ChildChanged
        {
            add { Database.Store.Listen(this, ListenKind.ChildChanged, value); }
            remove { Database.Store.Unlisten(this, ListenKind.ChildChanged, value); }
        }

        public event EventHandler<ChildChangedEventArgs> ChildRemoved
        {
            add { Database.Store.Listen(this, ListenKind.ChildRemoved, value); }
            remove { Database.Store.Unlisten(this, ListenKind.ChildRemoved, value); }
        }
    }

    public sealed class DatabaseReference : Query
    {
        internal DatabaseReference(FirebaseDatabase database, string[] path) : base(database, path)
        {
        }

        public string Key => Path.Length == 0 ? null : Path[Path.Length - 1];

        public DatabaseReference Child(string path)
        {
            // Segments are not checked here, while the real SDK refuses paths containing '.', '#',
            // '$', '[' or ']'.
            string[] more = DbValue.SplitPath(path);
            var full = new string[Path.Length + more.Length];
            Path.CopyTo(full, 0);
            more.CopyTo(full, Path.Length);
            return new DatabaseReference(Database, full);
        }

        // A new child with a unique key that sorts after the keys pushed before it.
        public DatabaseReference Push()
        {
            return Child(PushKey.Next());
        }

        public Task SetValueAsync(object value)
        {
            return Write(() => new List<KeyValuePair<string[], object>> { Entry(Path, DbValue.FromObject(value)) });
        }

        public Task SetRawJsonValueAsync(string json)
        {
            return Write(() => new List<KeyValuePair<string[], object>> { Entry(Path, DbValue.FromJson(json)) });
        }

        // Each key is a path below this reference ("a/b/c" allowed); a null value removes.
        public Task UpdateChildrenAsync(IDictionary<string, object> update)
        {
            return Write(() =>
            {
                var writes = new List<KeyValuePair<string[], object>>();
                foreach (var pair in update)
                    writes.Add(Entry(Child(pair.Key).Path, DbValue.FromObject(pair.Value)));
                return writes;
            });
        }

        static KeyValuePair<string[], object> Entry(string[] path, object node)
        {
            return new KeyValuePair<string[], object>(path, node);
        }

        Task Write(Func<List<KeyValuePair<string[], object>>> writes)
        {
            try
            {
                Database.Store.Write(writes());
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (string seg in Path)
                parts.Add(Uri.EscapeDataString(seg));
            return Database.Url + "/" + string.Join("/", parts);
        }
    }

    // Push keys: 8 characters of the time in milliseconds, then 12 random ones, from an alphabet in ASCII order,
    // so later keys sort after earlier ones; within one millisecond the random part counts up.
    internal static class PushKey
    {
        const string Alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        static readonly Random random = new Random();
        static readonly int[] tail = new int[12];
        static long lastTime = -1;

        internal static string Next()
        {
            lock (tail)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now <= lastTime)
                {
                    int i = tail.Length - 1;
                    while (i >= 0 && tail[i] == Alphabet.Length - 1)
                        tail[i--] = 0;
                    if (i >= 0)
                        tail[i]++;
                    now = lastTime;
                }
                else
                {
                    for (int i = 0; i < tail.Length; i++)
                        tail[i] = random.Next(Alphabet.Length);
                }
                lastTime = now;
                var key = new char[20];
                long t = now;
                for (int i = 7; i >= 0; i--)
                {
                    key[i] = Alphabet[(int)(t % Alphabet.Length)];
                    t /= Alphabet.Length;
                }
                for (int i = 0; i < tail.Length; i++)
                    key[8 + i] = Alphabet[tail[i]];
                return new string(key);
            }
        }
    }
}
