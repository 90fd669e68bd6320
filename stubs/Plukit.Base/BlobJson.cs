// Stands in for the JSON text reader and writer of Plukit.Base's Blob (the maker's base library,
// outside this repository). Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Plukit.Base {
	/// <summary>
	/// JSON for blobs. Objects become blobs, arrays lists, whole numbers longs, other numbers doubles.
	/// The reader also takes // and /* */ comments, trailing commas, single-quoted strings and
	/// unquoted keys, as hand-written config files have them. The writer puts a ".0" on whole
	/// doubles so they read back as doubles.
	/// </summary>
	internal static class BlobJson {
		public static void Read(Blob blob, string text) {
			if (text == null) throw new ArgumentNullException("text");
			var parser = new Parser(text);
			parser.SkipWhitespace();
			if (parser.AtEnd) {
				blob.Clear();
				return;
			}
			var fresh = new Blob(true);
			parser.ReadObject(fresh, 0);
			parser.SkipWhitespace();
			if (!parser.AtEnd) throw parser.Error("Unexpected text after the JSON object");
			blob.AssignFrom(fresh);
		}

		public static string Write(Blob blob, bool indented) {
			var sb = new StringBuilder();
			WriteBlob(sb, blob, indented, 0);
			return sb.ToString();
		}

		public static string Write(BlobEntry entry, bool indented) {
			var sb = new StringBuilder();
			WriteEntry(sb, entry, indented, 0);
			return sb.ToString();
		}

		private static void NewLine(StringBuilder sb, bool indented, int depth) {
			if (!indented) return;
			sb.Append('\n');
			sb.Append('\t', depth);
		}

		private static void WriteBlob(StringBuilder sb, Blob blob, bool indented, int depth) {
			if (depth > 512) throw new InvalidOperationException("Blob nested too deeply to write.");
			sb.Append('{');
			bool first = true;
			foreach (var pair in blob.OrderedEntries()) {
				if (!first) sb.Append(',');
				first = false;
				NewLine(sb, indented, depth + 1);
				WriteString(sb, pair.Key);
				sb.Append(indented ? ": " : ":");
				WriteEntry(sb, pair.Value, indented, depth + 1);
			}
			if (!first) NewLine(sb, indented, depth);
			sb.Append('}');
		}

		private static void WriteEntry(StringBuilder sb, BlobEntry entry, bool indented, int depth) {
			if (entry == null) {
				sb.Append("null");
				return;
			}
			switch (entry.Kind) {
				case BlobEntryKind.None:
					sb.Append("null");
					break;
				case BlobEntryKind.Bool:
					sb.Append(entry.RawLong != 0 ? "true" : "false");
					break;
				case BlobEntryKind.Long:
				case BlobEntryKind.BlobList:
					sb.Append(entry.RawLong.ToString(CultureInfo.InvariantCulture));
					break;
				case BlobEntryKind.Double:
					WriteDouble(sb, entry.RawDouble);
					break;
				case BlobEntryKind.String:
					if (entry.RawString == null) sb.Append("null");
					else WriteString(sb, entry.RawString);
					break;
				case BlobEntryKind.Blob:
					WriteBlob(sb, entry.Blob(), indented, depth);
					break;
				case BlobEntryKind.List:
					var list = entry.List();
					sb.Append('[');
					for (int i = 0; i < list.Count; i++) {
						if (i > 0) sb.Append(',');
						NewLine(sb, indented, depth + 1);
						WriteEntry(sb, list[i], indented, depth + 1);
					}
					if (list.Count > 0) NewLine(sb, indented, depth);
					sb.Append(']');
					break;
			}
		}

		private static void WriteDouble(StringBuilder sb, double value) {
			if (double.IsNaN(value)) { sb.Append("NaN"); return; }
			if (double.IsPositiveInfinity(value)) { sb.Append("Infinity"); return; }
			if (double.IsNegativeInfinity(value)) { sb.Append("-Infinity"); return; }
			var text = value.ToString("R", CultureInfo.InvariantCulture);
			sb.Append(text);
			if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0 && text.IndexOf('e') < 0) sb.Append(".0");
		}

		internal static void WriteString(StringBuilder sb, string value) {
			sb.Append('"');
			foreach (var c in value) {
				switch (c) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		private sealed class Parser {
			private readonly string _text;
			private int _pos;

			public Parser(string text) {
				_text = text;
				// a byte order mark left in the text is skipped
				if (_text.Length > 0 && _text[0] == '\uFEFF') _pos = 1;
			}

			public bool AtEnd {
				get { return _pos >= _text.Length; }
			}

			public Exception Error(string message) {
				int line = 1, column = 1;
				for (int i = 0; i < _pos && i < _text.Length; i++) {
					if (_text[i] == '\n') { line++; column = 1; } else column++;
				}
				return new InvalidDataException(message + " at line " + line + ", column " + column + ".");
			}

			public void SkipWhitespace() {
				while (_pos < _text.Length) {
					char c = _text[_pos];
					if (char.IsWhiteSpace(c)) { _pos++; continue; }
					if (c == '/' && _pos + 1 < _text.Length) {
						if (_text[_pos + 1] == '/') {
							_pos += 2;
							while (_pos < _text.Length && _text[_pos] != '\n') _pos++;
							continue;
						}
						if (_text[_pos + 1] == '*') {
							int end = _text.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
							if (end < 0) throw Error("Unterminated comment");
							_pos = end + 2;
							continue;
						}
					}
					break;
				}
			}

			private char Peek() {
				if (_pos >= _text.Length) throw Error("Unexpected end of JSON");
				return _text[_pos];
			}

			private void Expect(char c) {
				SkipWhitespace();
				if (Peek() != c) throw Error("Expected '" + c + "'");
				_pos++;
			}

			public void ReadObject(Blob blob, int depth) {
				if (depth > 512) throw Error("JSON nested too deeply");
				Expect('{');
				while (true) {
					SkipWhitespace();
					if (Peek() == '}') { _pos++; return; }
					string key;
					char c = Peek();
					if (c == '"' || c == '\'') key = ReadString();
					else key = ReadBareWord();
					if (key.Length == 0) throw Error("Expected a key");
					Expect(':');
					ReadValue(blob.InternalFetchEntry(key), depth);
					SkipWhitespace();
					c = Peek();
					if (c == ',') { _pos++; continue; }
					if (c == '}') { _pos++; return; }
					throw Error("Expected ',' or '}'");
				}
			}

			private void ReadValue(BlobEntry entry, int depth) {
				SkipWhitespace();
				char c = Peek();
				switch (c) {
					case '{':
						var nested = new Blob(true);
						ReadObject(nested, depth + 1);
						entry.SetBlob(nested);
						return;
					case '[':
						_pos++;
						var list = new List<BlobEntry>();
						while (true) {
							SkipWhitespace();
							if (Peek() == ']') { _pos++; break; }
							var item = new BlobEntry();
							ReadValue(item, depth + 1);
							list.Add(item);
							SkipWhitespace();
							char d = Peek();
							if (d == ',') { _pos++; continue; }
							if (d == ']') { _pos++; break; }
							throw Error("Expected ',' or ']'");
						}
						entry.SetList(list);
						return;
					case '"':
					case '\'':
						entry.SetString(ReadString());
						return;
				}
				if (c == '-' || c == '+' || c == '.' || (c >= '0' && c <= '9')) {
					ReadNumber(entry);
					return;
				}
				var word = ReadBareWord();
				switch (word) {
					case "true": entry.SetBool(true); return;
					case "false": entry.SetBool(false); return;
					case "null": entry.SetString(null); return;
					case "NaN": entry.SetDouble(double.NaN); return;
					case "Infinity": entry.SetDouble(double.PositiveInfinity); return;
				}
				throw Error("Unexpected value '" + word + "'");
			}

			private void ReadNumber(BlobEntry entry) {
				int start = _pos;
				bool isDouble = false;
				if (_text[_pos] == '-' || _text[_pos] == '+') _pos++;
				if (_pos < _text.Length && string.CompareOrdinal(_text, _pos, "Infinity", 0, 8) == 0) {
					_pos += 8;
					entry.SetDouble(_text[start] == '-' ? double.NegativeInfinity : double.PositiveInfinity);
					return;
				}
				while (_pos < _text.Length) {
					char c = _text[_pos];
					if (c >= '0' && c <= '9') { _pos++; continue; }
					if (c == '.' || c == 'e' || c == 'E') { isDouble = true; _pos++; continue; }
					if ((c == '-' || c == '+') && (_text[_pos - 1] == 'e' || _text[_pos - 1] == 'E')) { _pos++; continue; }
					break;
				}
				var text = _text.Substring(start, _pos - start);
				if (!isDouble) {
					long l;
					if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) {
						entry.SetLong(l);
						return;
					}
				}
				double d;
				if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw Error("Bad number '" + text + "'");
				entry.SetDouble(d);
			}

			private string ReadBareWord() {
				int start = _pos;
				while (_pos < _text.Length) {
					char c = _text[_pos];
					if (char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '-' || c == '.') _pos++;
					else break;
				}
				if (_pos == start) throw Error("Unexpected character '" + _text[_pos] + "'");
				return _text.Substring(start, _pos - start);
			}

			private string ReadString() {
				char quote = _text[_pos++];
				StringBuilder sb = null;
				int runStart = _pos;
				while (true) {
					if (_pos >= _text.Length) throw Error("Unterminated string");
					char c = _text[_pos];
					if (c == quote) {
						string tail = _text.Substring(runStart, _pos - runStart);
						_pos++;
						if (sb == null) return tail;
						sb.Append(tail);
						return sb.ToString();
					}
					if (c == '\\') {
						if (sb == null) sb = new StringBuilder();
						sb.Append(_text, runStart, _pos - runStart);
						_pos++;
						if (_pos >= _text.Length) throw Error("Unterminated string");
						char e = _text[_pos++];
						switch (e) {
							case 'n': sb.Append('\n'); break;
							case 'r': sb.Append('\r'); break;
							case 't': sb.Append('\t'); break;
							case 'b': sb.Append('\b'); break;
							case 'f': sb.Append('\f'); break;
							case '0': sb.Append('\0'); break;
							case 'u':
								if (_pos + 4 > _text.Length) throw Error("Bad \\u escape");
								int code;
								if (!int.TryParse(_text.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Error("Bad \\u escape");
								sb.Append((char)code);
								_pos += 4;
								break;
							case '\r':
								// a backslash before a line break continues the string
								if (_pos < _text.Length && _text[_pos] == '\n') _pos++;
								break;
							case '\n':
								break;
							default: sb.Append(e); break;
						}
						runStart = _pos;
						continue;
					}
					_pos++;
				}
			}
		}
	}
}
