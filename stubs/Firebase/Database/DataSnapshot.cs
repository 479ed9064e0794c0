// Stand-in for Firebase Realtime Database's DataSnapshot and its event arguments (no server here): a copy of a
// node of the in-memory tree taken when it was read; Value gives Dictionary<string, object> / List<object> /
// long / double / string / bool, like the real one.
using System;
using System.Collections.Generic;

namespace Firebase.Database
{
    public sealed class DataSnapshot
    {
        readonly DatabaseReference reference;
        readonly object node;
        readonly List<string> order;

        // node is a private copy; order lists the children in the query's order (null: by key).
        internal DataSnapshot(DatabaseReference reference, object node, List<string> order)
        {
            this.reference = reference;
            this.node = node;
            this.order = order;
        }

        public string Key => reference.Key;
        public object Value => DbValue.ToValue(node);
        public bool Exists => node != null;
        public bool HasChildren => node is Dictionary<string, object>;

        public IEnumerable<DataSnapshot> Children
        {
            get
            {
                var result = new List<DataSnapshot>();
                if (node is Dictionary<string, object> dict)
                    foreach (string key in order != null && order.Count == dict.Count ? order : DbValue.SortedKeys(dict))
                        result.Add(new DataSnapshot(reference.Child(key), dict[key], null));
                return result;
            }
        }

        public DataSnapshot Child(string path)
        {
            object child = node;
            foreach (string seg in DbValue.SplitPath(path))
                child = child is Dictionary<string, object> dict && dict.TryGetValue(seg, out object c) ? c : null;
            return new DataSnapshot(reference.Child(path), child, null);
        }

        // The node as JSON, or null when there is nothing here.
        public string GetRawJsonValue()
        {
            return DbValue.ToJson(node);
        }
    }

    public sealed class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; }
        // Nothing here can refuse a read, so there is never an error.
        public DatabaseError DatabaseError => null;
    }

    public sealed class ChildChangedEventArgs : EventArgs
    {
        internal ChildChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; }
        public DatabaseError DatabaseError => null;
    }

    public sealed class DatabaseError
    {
        DatabaseError()
        {
        }

        public string Message { get; }
    }
}
