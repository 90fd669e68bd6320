// Stands in for Plukit.Base's BlobEntry and BlobEntryKind (the maker's base library, outside this
// repository): one value of a Blob tree. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Plukit.Base {
	/// <summary>
	/// What a BlobEntry holds. Boolean is another name for Bool; Atom and Value name a plain text
	/// value; BlobArray names a list. BlobList is the "count" entry of a numbered blob list.
	/// </summary>
	public enum BlobEntryKind : byte {
		None = 0,
		Bool = 1,
		Boolean = Bool,
		Long = 2,
		Double = 3,
		String = 4,
		Atom = String,
		Value = String,
		Blob = 5,
		List = 6,
		BlobArray = List,
		BlobList = 7,
	}

	/// <summary>
	/// One value of a blob: a bool, long, double, string, nested blob, list of entries, or the count
	/// of a numbered blob list. An entry made by BlobAllocator.ListEntry has no kind until its first
	/// Set, Blob() or List() call.
	/// </summary>
	public sealed class BlobEntry {
		private BlobEntryKind _kind;
		private long _long;
		private double _double;
		private string _string;
		private Blob _blob;
		private List<BlobEntry> _list;
		private BlobEntry[] _listSnapshot;

		/// <summary>Set when the value changes; cleared by the owning blob's ResetUpdated.</summary>
		internal bool Updated;

		public BlobEntry() { }

		public BlobEntryKind Kind { get { return _kind; } }

		internal long RawLong { get { return _long; } }
		internal double RawDouble { get { return _double; } }
		internal string RawString { get { return _string; } }

		private void Become(BlobEntryKind kind) {
			if (_kind == kind) return;
			_kind = kind;
			_string = null;
			_blob = null;
			_list = null;
			_listSnapshot = null;
			_long = 0;
			_double = 0;
			Updated = true;
		}

		private Exception WrongKind(string wanted) {
			return new InvalidOperationException("Blob entry holds " + _kind + ", not " + wanted + ".");
		}

		public bool GetBool() {
			switch (_kind) {
				case BlobEntryKind.Bool: return _long != 0;
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList: return _long != 0;
				case BlobEntryKind.Double: return _double != 0;
				case BlobEntryKind.String:
					bool b;
					if (bool.TryParse(_string, out b)) return b;
					long l;
					if (long.TryParse(_string, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l != 0;
					break;
			}
			throw WrongKind("Bool");
		}

		public long GetLong() {
			switch (_kind) {
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList:
				case BlobEntryKind.Bool: return _long;
				case BlobEntryKind.Double: return (long)_double;
				case BlobEntryKind.String:
					long l;
					if (long.TryParse(_string, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
					double d;
					if (double.TryParse(_string, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
					break;
			}
			throw WrongKind("Long");
		}

		public double GetDouble() {
			switch (_kind) {
				case BlobEntryKind.Double: return _double;
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList:
				case BlobEntryKind.Bool: return _long;
				case BlobEntryKind.String:
					double d;
					if (double.TryParse(_string, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
					break;
			}
			throw WrongKind("Double");
		}

		public string GetString() {
			switch (_kind) {
				case BlobEntryKind.String: return _string;
				case BlobEntryKind.Bool: return _long != 0 ? "true" : "false";
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList: return _long.ToString(CultureInfo.InvariantCulture);
				case BlobEntryKind.Double: return _double.ToString("R", CultureInfo.InvariantCulture);
			}
			throw WrongKind("String");
		}

		/// <summary>As GetString, but an entry without a kind gives defaultValue.</summary>
		public string GetString(string defaultValue) {
			return _kind == BlobEntryKind.None ? defaultValue : GetString();
		}

		public Timestep GetTimestep() {
			return new Timestep(GetLong());
		}

		/// <summary>The nested blob; an entry without a kind becomes an empty blob.</summary>
		public Blob Blob() {
			if (_kind == BlobEntryKind.None) {
				Become(BlobEntryKind.Blob);
				_blob = new Blob(true);
			}
			if (_kind != BlobEntryKind.Blob) throw WrongKind("Blob");
			return _blob;
		}

		/// <summary>The list of entries; an entry without a kind becomes an empty list.</summary>
		public List<BlobEntry> List() {
			if (_kind == BlobEntryKind.None) {
				Become(BlobEntryKind.List);
				_list = new List<BlobEntry>();
			}
			if (_kind != BlobEntryKind.List) throw WrongKind("List");
			return _list;
		}

		public void SetBool(bool value) {
			long v = value ? 1 : 0;
			if (_kind == BlobEntryKind.Bool && _long == v) return;
			Become(BlobEntryKind.Bool);
			_long = v;
			Updated = true;
		}

		public void SetLong(long value) {
			if (_kind == BlobEntryKind.Long && _long == value) return;
			Become(BlobEntryKind.Long);
			_long = value;
			Updated = true;
		}

		internal void SetListCount(long value) {
			if (_kind == BlobEntryKind.BlobList && _long == value) return;
			Become(BlobEntryKind.BlobList);
			_long = value;
			Updated = true;
		}

		public void SetDouble(double value) {
			if (_kind == BlobEntryKind.Double && _double.Equals(value)) return;
			Become(BlobEntryKind.Double);
			_double = value;
			Updated = true;
		}

		public void SetString(string value) {
			if (_kind == BlobEntryKind.String && string.Equals(_string, value, StringComparison.Ordinal)) return;
			Become(BlobEntryKind.String);
			_string = value;
			Updated = true;
		}

		/// <summary>Makes this entry hold the given blob itself (not a copy).</summary>
		internal void SetBlob(Blob value) {
			Become(BlobEntryKind.Blob);
			_blob = value;
			Updated = true;
		}

		internal void SetList(List<BlobEntry> value) {
			Become(BlobEntryKind.List);
			_list = value;
			Updated = true;
		}

		/// <summary>Deep copy.</summary>
		internal BlobEntry Clone() {
			var copy = new BlobEntry();
			copy.CopyFrom(this);
			return copy;
		}

		internal void CopyFrom(BlobEntry other) {
			switch (other._kind) {
				case BlobEntryKind.None: Become(BlobEntryKind.None); break;
				case BlobEntryKind.Bool: SetBool(other._long != 0); break;
				case BlobEntryKind.Long: SetLong(other._long); break;
				case BlobEntryKind.BlobList: SetListCount(other._long); break;
				case BlobEntryKind.Double: SetDouble(other._double); break;
				case BlobEntryKind.String: SetString(other._string); break;
				case BlobEntryKind.Blob: SetBlob(other._blob.Clone()); break;
				case BlobEntryKind.List:
					var list = new List<BlobEntry>(other._list.Count);
					foreach (var e in other._list) list.Add(e == null ? new BlobEntry() : e.Clone());
					SetList(list);
					break;
			}
		}

		internal bool ValueEquals(BlobEntry other) {
			if (other == null) return false;
			if (_kind != other._kind) {
				// a long and a double holding the same number are equal
				if ((_kind == BlobEntryKind.Long || _kind == BlobEntryKind.Double) && (other._kind == BlobEntryKind.Long || other._kind == BlobEntryKind.Double))
					return GetDouble() == other.GetDouble();
				return false;
			}
			switch (_kind) {
				case BlobEntryKind.None: return true;
				case BlobEntryKind.Bool:
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList: return _long == other._long;
				case BlobEntryKind.Double: return _double.Equals(other._double);
				case BlobEntryKind.String: return string.Equals(_string, other._string, StringComparison.Ordinal);
				case BlobEntryKind.Blob: return _blob.BlobEquals(other._blob);
				case BlobEntryKind.List:
					if (_list.Count != other._list.Count) return false;
					for (int i = 0; i < _list.Count; i++) {
						var a = _list[i];
						var b = other._list[i];
						if (a == null || b == null) { if (a != b) return false; continue; }
						if (!a.ValueEquals(b)) return false;
					}
					return true;
			}
			return false;
		}

		internal bool HasChanges() {
			if (Updated) return true;
			if (_kind == BlobEntryKind.Blob) return _blob.HasChanges();
			if (_kind == BlobEntryKind.List) {
				if (_listSnapshot == null || _listSnapshot.Length != _list.Count) return true;
				for (int i = 0; i < _list.Count; i++) {
					var e = _list[i];
					if (!ReferenceEquals(e, _listSnapshot[i])) return true;
					if (e != null && e.HasChanges()) return true;
				}
			}
			return false;
		}

		internal void ResetUpdated() {
			Updated = false;
			if (_kind == BlobEntryKind.Blob) _blob.ResetUpdated();
			else if (_kind == BlobEntryKind.List) {
				_listSnapshot = _list.ToArray();
				foreach (var e in _list) if (e != null) e.ResetUpdated();
			}
		}

		internal void InternalizeStrings(List<KeyValuePair<string, BlobEntry>> spare) {
			switch (_kind) {
				case BlobEntryKind.String:
					if (_string != null) _string = string.Intern(_string);
					break;
				case BlobEntryKind.Blob:
					_blob.InternalizeStrings(spare);
					break;
				case BlobEntryKind.List:
					foreach (var e in _list) if (e != null) e.InternalizeStrings(spare);
					break;
			}
		}

		public override string ToString() {
			return BlobJson.Write(this, false);
		}
	}
}
