// Stands in for Plukit.Base's Blob (the maker's base library, outside this repository): a tree of
// named entries (bools, longs, doubles, strings, nested blobs, lists) with JSON text and a binary
// construction stream, and change tracking so only what changed is sent. Written from the callers
// in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Plukit.Base {
	/// <summary>
	/// A tree of named entries, kept in the order they were first set.
	/// Get* without a default throws when the key is missing; Get* with a default returns it.
	/// Fetch* creates the nested blob or list when it is missing.
	/// Every change is remembered until ResetUpdated, so Write sends only the changes while
	/// WriteFull sends everything; Read applies either.
	/// </summary>
	public sealed class Blob {
		private readonly Dictionary<string, BlobEntry> _map = new Dictionary<string, BlobEntry>(StringComparer.Ordinal);
		private readonly List<string> _order = new List<string>();
		private HashSet<string> _deleted;
		private readonly EntryView _view;
		private bool _keepMemory;
		internal bool Deallocated;

		internal Blob(bool keepMemory) {
			_keepMemory = keepMemory;
			_view = new EntryView(this);
		}

		/// <summary>True for a live blob; false once it has been deallocated.</summary>
		public bool IsMaster() {
			return !Deallocated;
		}

		public bool IsEmpty() {
			return _order.Count == 0;
		}

		/// <summary>
		/// The entries in order, as a read-only dictionary. Enumerating works on a snapshot, so
		/// entries may be deleted from the blob while it runs.
		/// </summary>
		public IReadOnlyDictionary<string, BlobEntry> KeyValueIteratable {
			get { return _view; }
		}

		public static void Deallocate(ref Blob blob) {
			if (blob != null) BlobAllocator.Release(blob);
			blob = null;
		}

		public static void Deallocate(ref Blob blob, BlobAllocator allocator) {
			Deallocate(ref blob);
		}

		// ---- entries -------------------------------------------------------------------------

		public bool Contains(string key) {
			return key != null && _map.ContainsKey(key);
		}

		public bool TryGetBlobEntry(string key, out BlobEntry entry) {
			if (key == null) { entry = null; return false; }
			return _map.TryGetValue(key, out entry);
		}

		private BlobEntry Entry(string key) {
			if (key == null) throw new ArgumentNullException("key");
			BlobEntry entry;
			if (!_map.TryGetValue(key, out entry)) throw new KeyNotFoundException("Blob has no entry '" + key + "'.");
			return entry;
		}

		/// <summary>The entry under key, created without a kind when missing.</summary>
		private BlobEntry FetchEntry(string key) {
			if (key == null) throw new ArgumentNullException("key");
			BlobEntry entry;
			if (!_map.TryGetValue(key, out entry)) {
				entry = new BlobEntry();
				entry.Updated = true;
				_map.Add(key, entry);
				_order.Add(key);
				if (_deleted != null) _deleted.Remove(key);
			}
			return entry;
		}

		/// <summary>
		/// The entry under key, created with the zero value of kind when missing, for callers that
		/// keep it and set it directly.
		/// </summary>
		public BlobEntry Bind(string key, BlobEntryKind kind) {
			var entry = FetchEntry(key);
			if (entry.Kind != kind) {
				switch (kind) {
					case BlobEntryKind.Bool: entry.SetBool(entry.Kind == BlobEntryKind.None ? false : entry.GetBool()); break;
					case BlobEntryKind.Long: entry.SetLong(entry.Kind == BlobEntryKind.None ? 0L : entry.GetLong()); break;
					case BlobEntryKind.Double: entry.SetDouble(entry.Kind == BlobEntryKind.None ? 0.0 : entry.GetDouble()); break;
					case BlobEntryKind.String: entry.SetString(entry.Kind == BlobEntryKind.None ? "" : entry.GetString()); break;
					case BlobEntryKind.Blob: entry.Blob(); break;
					case BlobEntryKind.List: entry.List(); break;
					case BlobEntryKind.BlobList: entry.SetListCount(entry.Kind == BlobEntryKind.None ? 0L : entry.GetLong()); break;
				}
			}
			return entry;
		}

		public void Delete(string key) {
			if (key == null) return;
			if (_map.Remove(key)) {
				_order.Remove(key);
				if (_deleted == null) _deleted = new HashSet<string>(StringComparer.Ordinal);
				_deleted.Add(key);
			}
		}

		public void Clear() {
			foreach (var key in _order) {
				if (_deleted == null) _deleted = new HashSet<string>(StringComparer.Ordinal);
				_deleted.Add(key);
			}
			_map.Clear();
			_order.Clear();
		}

		// ---- scalars -------------------------------------------------------------------------

		public string GetString(string key) {
			return Entry(key).GetString();
		}

		public string GetString(string key, string defaultValue) {
			BlobEntry entry;
			if (key == null || !_map.TryGetValue(key, out entry) || entry.Kind == BlobEntryKind.None) return defaultValue;
			return entry.GetString();
		}

		public void SetString(string key, string value) {
			FetchEntry(key).SetString(value);
		}

		public long GetLong(string key) {
			return Entry(key).GetLong();
		}

		public long GetLong(string key, long defaultValue) {
			BlobEntry entry;
			if (key == null || !_map.TryGetValue(key, out entry) || entry.Kind == BlobEntryKind.None) return defaultValue;
			return entry.GetLong();
		}

		public void SetLong(string key, long value) {
			FetchEntry(key).SetLong(value);
		}

		public double GetDouble(string key) {
			return Entry(key).GetDouble();
		}

		public double GetDouble(string key, double defaultValue) {
			BlobEntry entry;
			if (key == null || !_map.TryGetValue(key, out entry) || entry.Kind == BlobEntryKind.None) return defaultValue;
			return entry.GetDouble();
		}

		public void SetDouble(string key, double value) {
			FetchEntry(key).SetDouble(value);
		}

		public bool GetBool(string key) {
			return Entry(key).GetBool();
		}

		public bool GetBool(string key, bool defaultValue) {
			BlobEntry entry;
			if (key == null || !_map.TryGetValue(key, out entry) || entry.Kind == BlobEntryKind.None) return defaultValue;
			return entry.GetBool();
		}

		public void SetBool(string key, bool value) {
			FetchEntry(key).SetBool(value);
		}

		/// <summary>Timesteps are stored as their step count (a long).</summary>
		public Timestep GetTimestep(string key) {
			return new Timestep(GetLong(key));
		}

		public Timestep GetTimestep(string key, Timestep defaultValue) {
			BlobEntry entry;
			if (key == null || !_map.TryGetValue(key, out entry) || entry.Kind == BlobEntryKind.None) return defaultValue;
			return new Timestep(entry.GetLong());
		}

		public void SetTimestep(string key, Timestep value) {
			SetLong(key, value.Step);
		}

		/// <summary>
		/// Sets "count", the length of a list kept as numbered sub-blobs "0", "1"...; its entry kind
		/// is BlobList so readers can tell it from the items.
		/// </summary>
		public void SetBlobListCount(long count) {
			FetchEntry("count").SetListCount(count);
		}

		// ---- nested blobs --------------------------------------------------------------------

		public Blob GetBlob(string key) {
			return Entry(key).Blob();
		}

		public bool TryGetBlob(string key, out Blob blob) {
			BlobEntry entry;
			if (key != null && _map.TryGetValue(key, out entry) && entry.Kind == BlobEntryKind.Blob) {
				blob = entry.Blob();
				return true;
			}
			blob = null;
			return false;
		}

		/// <summary>The nested blob under key, created empty when missing.</summary>
		public Blob FetchBlob(string key) {
			var entry = FetchEntry(key);
			if (entry.Kind != BlobEntryKind.Blob && entry.Kind != BlobEntryKind.None) {
				// a value of another kind is replaced by an empty blob
				entry.SetBlob(new Blob(_keepMemory));
			}
			return entry.Blob();
		}

		// ---- lists ---------------------------------------------------------------------------

		public List<BlobEntry> GetList(string key) {
			return Entry(key).List();
		}

		/// <summary>The list under key, created empty when missing.</summary>
		public List<BlobEntry> FetchList(string key) {
			var entry = FetchEntry(key);
			if (entry.Kind != BlobEntryKind.List && entry.Kind != BlobEntryKind.None) entry.SetList(new List<BlobEntry>());
			return entry.List();
		}

		public string[] GetStringList(string key) {
			var list = GetList(key);
			var result = new string[list.Count];
			for (int i = 0; i < result.Length; i++) result[i] = list[i].GetString();
			return result;
		}

		/// <summary>Makes the list under key hold count empty strings, to be filled with SetStringList.</summary>
		public void PrepareStringList(string key, int count) {
			var list = new List<BlobEntry>(count);
			for (int i = 0; i < count; i++) {
				var e = new BlobEntry();
				e.SetString("");
				list.Add(e);
			}
			FetchEntry(key).SetList(list);
		}

		/// <summary>Sets item index of the string list under key (made by PrepareStringList).</summary>
		public void SetStringList(string key, int index, string value) {
			GetList(key)[index].SetString(value);
		}

		/// <summary>Adds each string to the end of the list under key (created when missing).</summary>
		public void AppendStringList(string key, IEnumerable<string> values) {
			var list = FetchList(key);
			foreach (var value in values) {
				var e = new BlobEntry();
				e.SetString(value);
				list.Add(e);
			}
		}

		// ---- whole-blob operations -----------------------------------------------------------

		/// <summary>Deep copy, with no pending changes.</summary>
		public Blob Clone() {
			var copy = new Blob(_keepMemory);
			copy.CopyEntriesFrom(this);
			copy.ResetUpdated();
			return copy;
		}

		private void CopyEntriesFrom(Blob other) {
			foreach (var key in other._order) FetchEntry(key).CopyFrom(other._map[key]);
		}

		/// <summary>Makes this blob a deep copy of other.</summary>
		public void AssignFrom(Blob other) {
			if (ReferenceEquals(other, this)) return;
			foreach (var key in _order.ToArray()) {
				if (!other._map.ContainsKey(key)) Delete(key);
			}
			foreach (var key in other._order) {
				var source = other._map[key];
				var target = FetchEntry(key);
				if (source.Kind == BlobEntryKind.Blob && target.Kind == BlobEntryKind.Blob) target.Blob().AssignFrom(source.Blob());
				else if (!target.ValueEquals(source) || target.Kind != source.Kind) target.CopyFrom(source);
			}
			// keep the order of other
			_order.Clear();
			_order.AddRange(other._order);
		}

		/// <summary>
		/// Copies other's entries over this one: nested blobs merge key by key; lists are appended
		/// to when mergeLists is true and replaced otherwise; every other value is replaced.
		/// </summary>
		public void MergeFrom(Blob other, bool mergeLists = false) {
			if (other == null || ReferenceEquals(other, this)) return;
			foreach (var key in other._order) {
				var source = other._map[key];
				BlobEntry target;
				if (_map.TryGetValue(key, out target)) {
					if (source.Kind == BlobEntryKind.Blob && target.Kind == BlobEntryKind.Blob) {
						target.Blob().MergeFrom(source.Blob(), mergeLists);
						continue;
					}
					if (mergeLists && source.Kind == BlobEntryKind.List && target.Kind == BlobEntryKind.List) {
						var list = target.List();
						foreach (var e in source.List()) list.Add(e == null ? new BlobEntry() : e.Clone());
						continue;
					}
				}
				FetchEntry(key).CopyFrom(source);
			}
		}

		/// <summary>Deep comparison of keys and values (order of keys does not matter).</summary>
		public bool BlobEquals(Blob other) {
			if (ReferenceEquals(other, this)) return true;
			if (other == null || other._map.Count != _map.Count) return false;
			foreach (var pair in _map) {
				BlobEntry o;
				if (!other._map.TryGetValue(pair.Key, out o)) return false;
				if (!pair.Value.ValueEquals(o)) return false;
			}
			return true;
		}

		/// <summary>Interns keys and text values so repeated strings share one instance.</summary>
		public void InternalizeStrings(List<KeyValuePair<string, BlobEntry>> spare = null) {
			if (spare == null) spare = new List<KeyValuePair<string, BlobEntry>>();
			spare.Clear();
			foreach (var key in _order) spare.Add(new KeyValuePair<string, BlobEntry>(string.Intern(key), _map[key]));
			_map.Clear();
			_order.Clear();
			foreach (var pair in spare) {
				_map.Add(pair.Key, pair.Value);
				_order.Add(pair.Key);
			}
			var entries = spare.ToArray();
			spare.Clear();
			foreach (var pair in entries) pair.Value.InternalizeStrings(spare);
			spare.Clear();
		}

		// ---- change tracking -----------------------------------------------------------------

		/// <summary>True when any entry was set, added or deleted since the last ResetUpdated.</summary>
		public bool HasChanges() {
			if (_deleted != null && _deleted.Count > 0) return true;
			foreach (var entry in _map.Values) {
				if (entry.HasChanges()) return true;
			}
			return false;
		}

		public void ResetUpdated() {
			if (_deleted != null) _deleted.Clear();
			foreach (var entry in _map.Values) entry.ResetUpdated();
		}

		// ---- binary form ---------------------------------------------------------------------

		/// <summary>Writes every entry; Read or ReadConstructionStream on the other side rebuilds it.</summary>
		public void WriteFull(Stream stream) {
			BlobBinary.WriteFull(this, stream);
		}

		/// <summary>Writes only what changed since the last ResetUpdated (sets, additions, deletions).</summary>
		public void Write(Stream stream) {
			BlobBinary.WriteChanges(this, stream);
		}

		/// <summary>Applies a stream written by Write or WriteFull (a full one replaces everything).</summary>
		public void Read(Stream stream) {
			BlobBinary.Read(this, stream);
		}

		/// <summary>Rebuilds this blob from a stream written by WriteFull, reading exactly its bytes.</summary>
		public void ReadConstructionStream(Stream stream, BlobAllocator allocator) {
			BlobBinary.Read(this, stream);
			ResetUpdated();
		}

		// ---- JSON ----------------------------------------------------------------------------

		/// <summary>Replaces the contents with the JSON object in text.</summary>
		public void ReadJson(string text) {
			BlobJson.Read(this, text);
		}

		/// <summary>Replaces the contents with the JSON object read from the stream's current position (UTF-8).</summary>
		public void LoadJsonStream(Stream stream) {
			string text;
			using (var reader = new StreamReader(stream, new UTF8Encoding(false), true, 4096, true)) {
				text = reader.ReadToEnd();
			}
			BlobJson.Read(this, text);
		}

		/// <summary>Writes the blob as indented JSON text (UTF-8, no byte order mark).</summary>
		public void SaveJsonStream(Stream stream) {
			var bytes = new UTF8Encoding(false).GetBytes(BlobJson.Write(this, true));
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>The blob as compact JSON.</summary>
		public override string ToString() {
			return BlobJson.Write(this, false);
		}

		// ---- internals for the readers and writers -------------------------------------------

		internal int Count {
			get { return _order.Count; }
		}

		internal IEnumerable<KeyValuePair<string, BlobEntry>> OrderedEntries() {
			foreach (var key in _order) yield return new KeyValuePair<string, BlobEntry>(key, _map[key]);
		}

		internal ICollection<string> DeletedKeys {
			get { return (ICollection<string>)_deleted ?? new string[0]; }
		}

		internal BlobEntry InternalFetchEntry(string key) {
			return FetchEntry(key);
		}

		private sealed class EntryView : IReadOnlyDictionary<string, BlobEntry> {
			private readonly Blob _blob;

			public EntryView(Blob blob) {
				_blob = blob;
			}

			public BlobEntry this[string key] {
				get { return _blob.Entry(key); }
			}

			public IEnumerable<string> Keys {
				get { return _blob._order.ToArray(); }
			}

			public IEnumerable<BlobEntry> Values {
				get {
					var values = new BlobEntry[_blob._order.Count];
					for (int i = 0; i < values.Length; i++) values[i] = _blob._map[_blob._order[i]];
					return values;
				}
			}

			public int Count {
				get { return _blob._order.Count; }
			}

			public bool ContainsKey(string key) {
				return _blob.Contains(key);
			}

			public bool TryGetValue(string key, out BlobEntry value) {
				return _blob.TryGetBlobEntry(key, out value);
			}

			public IEnumerator<KeyValuePair<string, BlobEntry>> GetEnumerator() {
				var order = _blob._order;
				var snapshot = new KeyValuePair<string, BlobEntry>[order.Count];
				for (int i = 0; i < snapshot.Length; i++) snapshot[i] = new KeyValuePair<string, BlobEntry>(order[i], _blob._map[order[i]]);
				return ((IEnumerable<KeyValuePair<string, BlobEntry>>)snapshot).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return GetEnumerator();
			}
		}
	}
}
