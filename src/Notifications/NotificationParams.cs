/*
 * Holds a small list of typed values that fill a notification's format placeholders, kept in
 * parallel arrays where Types[i] picks which array holds slot i. Setters tag and write a slot
 * within Count; Store and Restore move the slots to and from a blob under keys "0", "1" and so on,
 * plus a count; Format turns each slot into text in _args and feeds string.Format. Restore
 * resolves translation and item slots to plain strings as soon as a language database exists.
 * Because this is a struct, copies share the same arrays, which is why AssignFrom copies slot
 * contents.
 */
using System;
using System.Globalization;
using Plukit.Base;
using Dornenor.Input;
using Dornenor.Items;

namespace Dornenor.Notifications {
	public struct NotificationParams {
		/// <summary>
		/// Count zero with every array null.
		/// </summary>
		public static readonly NotificationParams EmptyParams = new NotificationParams(0);

		public enum ParamType {
			Int,
			Float,
			String,
			Item,
			Translation,
			GameLogicalButton,
			InterfaceLogicalButton
		}

		public ParamType[] Types;

		public int[] Ints;
		public float[] Floats;
		public string[] StrOrTra;
		public Item[] Items;

		/// <summary>
		/// Reused by Format as the string.Format argument array; AssignFrom nulls entries past
		/// Count.
		/// </summary>
		private object[] _args;
		private int _count;

		/// <summary>
		/// Raising Count past the current array length replaces all arrays with fresh ones of the
		/// new size, discarding every slot; lowering it or staying within the length keeps the
		/// arrays and their old contents. E.g. with length 3, Count = 2 keeps them and Count = 5
		/// allocates five new empty slots.
		/// </summary>
		public int Count {
			get { return _count; }
			set {
				_count = value;
				if(Types != null && _count <= Types.Length) return;
				Types = new ParamType[_count];
				Ints = new int[_count];
				Floats = new float[_count];
				StrOrTra = new string[_count];
				Items = new Item[_count];
				_args = new object[_count];
			}
		}

		public bool IsNull {
			get { return _count == 0; }
		}

		/// <summary>
		/// A length of zero leaves every array null.
		/// </summary>
		public NotificationParams(int length) {
			Types = length == 0 ? null : new ParamType[length];
			Ints = length == 0 ? null : new int[length];
			Floats = length == 0 ? null : new float[length];
			StrOrTra = length == 0 ? null : new string[length];
			Items = length == 0 ? null : new Item[length];
			_args = length == 0 ? null : new object[length];
			_count = length;
		}

		/// <summary>
		/// Each setter checks the index against Count, not the array length, so slots kept from a
		/// larger earlier size stay unreachable.
		/// </summary>
		public void SetInt(int index, int value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.Int;
			Ints[index] = value;
		}

		public void SetFloat(int index, float value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.Float;
			Floats[index] = value;
		}

		public void SetString(int index, string value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.String;
			StrOrTra[index] = value;
		}

		/// <summary>
		/// Deletes sub-blobs left from an earlier, longer store before writing; e.g. stored count 5
		/// and Count 3 delete "4" then "3", and with no count key cnt is -1 and nothing is deleted.
		/// Each slot is written with a "type" tag plus its value, and count is written last.
		/// </summary>
		public void Store(Blob blob) {
			var cnt = (int)blob.GetLong("count", -1);
			while(Count < cnt) {
				cnt -= 1;
				blob.Delete(IntegerStrings.ToString(cnt));
			}

			for(var i = 0; i < Count; ++i) {
				var sub = blob.FetchBlob(IntegerStrings.ToString(i));
				switch(Types[i]) {
					case ParamType.String:
					case ParamType.Translation:
						sub.SetString("string", StrOrTra[i]);
						if(Types[i] == ParamType.String) {
							sub.SetString("type", "string");
						} else {
							sub.SetString("type", "translation");
						}
						break;
					case ParamType.Int:
						sub.SetLong("int", Ints[i]);
						sub.SetString("type", "int");
						break;
					case ParamType.GameLogicalButton:
						sub.SetLong("int", Ints[i]);
						sub.SetString("type", "gameLogicalButton");
						break;
					case ParamType.InterfaceLogicalButton:
						sub.SetLong("int", Ints[i]);
						sub.SetString("type", "interfaceLogicalButton");
						break;
					case ParamType.Float:
						sub.SetDouble("float", Floats[i]);
						sub.SetString("type", "float");
						break;
					case ParamType.Item:
						// The item writes itself into a nested "blob" entry.
						Items[i].Store(sub.FetchBlob("blob"));
						sub.SetString("type", "item");
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			blob.SetLong("count", Count);
		}

		/// <summary>
		/// Resizes to the stored count when empty or different, then reads each slot back by its
		/// type tag. Translation keys and items become plain strings right away when a language
		/// database is present, otherwise they stay translation or item slots. An item that fails
		/// to spawn is logged and shown as "[ ]"; an unknown type tag throws.
		/// </summary>
		public void Restore(Blob blob) {
			if(Count == 0 || Count != blob.GetLong("count", 0)) {
				Count = (int)blob.GetLong("count", 0);
			}
			for(var i = 0; i < Count; ++i) {
				var sub = blob.GetBlob(IntegerStrings.ToString(i));
				switch(sub.GetString("type")) {
					case "string":
						SetString(i, sub.GetString("string")); break;
					case "int":
						SetInt(i, (int)sub.GetLong("int")); break;
					case "float":
						SetFloat(i, (float)sub.GetDouble("float")); break;
					case "translation": {
						var str = sub.GetString("string");
						if(ClientContext.LanguageDatabase != null) {
							SetString(i, ClientContext.LanguageDatabase.GetTranslationString(str));
						} else {
							SetTranslation(i, str);
						}
					} break;
					case "item":
						try {
							var itemCopies = sub.GetBlob("blob");
							var item = GameContext.ItemDatabase.SpawnItem(itemCopies, null);
							if(ClientContext.LanguageDatabase != null)
								SetString(i, item.GetItemTranslation(ClientContext.LanguageDatabase));
							else
								SetItemTranslation(i, item);
						}
						catch(Exception e) {
							Logger.LogException(e);
							SetString(i, "[ ]");
						}
						break;
					case "gameLogicalButton":
						SetGameLogicalButton(i, (GameLogicalButton)sub.GetLong("int"));
						break;
					case "interfaceLogicalButton":
						SetInterfaceLogicalButton(i, (InterfaceLogicalButton)sub.GetLong("int"));
						break;
					default:
						throw new Exception("Unexpected type: " + sub.GetString("type"));
				}
			}
		}

		/// <summary>
		/// Keeps any existing arrays; only the count drops to zero.
		/// </summary>
		public void Clear() {
			Count = 0;
		}

		public void SetTranslation(int index, string value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.Translation;
			StrOrTra[index] = value;
		}

		public void SetItemTranslation(int index, Item value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.Item;
			Items[index] = value;
		}

		public void SetGameLogicalButton(int index, GameLogicalButton value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.GameLogicalButton;
			Ints[index] = (int)value;
		}

		public void SetInterfaceLogicalButton(int index, InterfaceLogicalButton value) {
			if(index < 0 || index >= _count)throw new IndexOutOfRangeException();
			Types[index] = ParamType.InterfaceLogicalButton;
			Ints[index] = (int)value;
		}

		/// <summary>
		/// Compares slot by slot over Count: types must match, then the value in the array that
		/// type uses, with items compared by object.Equals. Two empty params are equal even if
		/// their arrays differ.
		/// </summary>
		public bool Equals(NotificationParams obj) {
			if(_count != obj._count) return false;
			if(_count == 0 && obj._count == 0) return true;
			for(var i = 0; i < _count; ++i) {
				if(Types[i] != obj.Types[i])
					return false;
				switch(Types[i]) {
					case ParamType.Int:
						if(Ints[i] != obj.Ints[i])
							return false;
						break;
					case ParamType.GameLogicalButton:
					case ParamType.InterfaceLogicalButton:
						if(Ints[i] != obj.Ints[i])
							return false;
						break;
					case ParamType.Float:
						if(!Floats[i].Equals(obj.Floats[i]))
							return false;
						break;
					case ParamType.String:
					case ParamType.Translation:
						if(StrOrTra[i] != obj.StrOrTra[i])
							return false;
						break;
					case ParamType.Item:
						if(!Items[i].Equals((object)obj.Items[i]))
							return false;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			return true;
		}

		/// <summary>
		/// Fills _args with one string per slot; button slots go through the input source's
		/// translation, floats use invariant culture, and string and translation slots pass their
		/// stored text. With no slots the format is returned untouched, so braces in it are not
		/// parsed, and any failure is logged and the raw format returned.
		/// </summary>
		public string Format(string format) {
			try {
				for(int i = 0; i < _count; ++i) {
					switch(Types[i]) {
						case ParamType.Int:
							_args[i] = IntegerStrings.ToString(Ints[i]);
							break;
						case ParamType.GameLogicalButton:
							_args[i] = ClientContext.InputSource.Translate((GameLogicalButton)Ints[i]);
							break;
						case ParamType.InterfaceLogicalButton:
							_args[i] = ClientContext.InputSource.Translate((InterfaceLogicalButton)Ints[i]);
							break;
						case ParamType.Float:
							_args[i] = Floats[i].ToString(CultureInfo.InvariantCulture);
							break;
						case ParamType.String:
						case ParamType.Translation:
							_args[i] = StrOrTra[i];
							break;
						case ParamType.Item:
							// Items are shown by their translated name, or by their item code when no
							// language database is present.
							_args[i] = ClientContext.LanguageDatabase != null
								? Items[i].GetItemTranslation(ClientContext.LanguageDatabase)
								: Items[i].GetItemCode();
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
				}
				if(_count == 0)
					return format;
				return string.Format(format, _args);
			}
			catch(Exception e) {
				Logger.LogException("Failed to format notification for string '" + format + "'", e);
				return format;
			}
		}

		/// <summary>
		/// Factories for single-slot params holding one value of the named kind.
		/// </summary>
		public static NotificationParams CreateFromInt(int param) {
			var res = new NotificationParams(1);
			res.SetInt(0, param);
			return res;
		}

		public static NotificationParams CreateFromFloat(float param) {
			var res = new NotificationParams(1);
			res.SetFloat(0, param);
			return res;
		}

		public static NotificationParams CreateFromString(string param) {
			var res = new NotificationParams(1);
			res.SetString(0, param);
			return res;
		}

		public static NotificationParams CreateFromTranslation(string param) {
			var res = new NotificationParams(1);
			res.SetTranslation(0, param);
			return res;
		}

		public static NotificationParams CreateFromItem(Item param) {
			var res = new NotificationParams(1);
			res.SetItemTranslation(0, param);
			return res;
		}

		/// <summary>
		/// Copies source slot values into this instance's own arrays rather than taking the
		/// source's array references. Setting Count may reallocate first; _args and StrOrTra
		/// entries past the new count are nulled so no earlier text remains there.
		/// </summary>
		public void AssignFrom(NotificationParams source) {
			Count = source._count;
			if(_args.Length > _count) {
				for(var i = _count; i < _args.Length; ++i) {
					_args[i] = null;
				}
			}
			if(StrOrTra.Length > _count) {
				for(var i = _count; i < StrOrTra.Length; ++i) {
					StrOrTra[i] = null;
				}
			}
			for(var i = 0; i < _count; ++i) {
				Types[i] = source.Types[i];
				Ints[i] = source.Ints[i];
				Floats[i] = source.Floats[i];
				StrOrTra[i] = source.StrOrTra[i];
				Items[i] = source.Items[i];
				_args[i] = source._args[i];
			}
		}
	}
}
