// Replacement of the Yarn dialogue runtime (namespace Yarn), written for this project: reads the
// text form of a dialogue file and compiles each node into a CompiledNode.
//
// File form: nodes of "key: value" header lines (one of them "title: Name"), a "---" line, the
// body, and a "===" line. Body statements:
//   plain text                      a line, optionally ending in hashtags ("#line:abc" is its id)
//   <<command args>>                handed to the game as a command
//   <<set $x to expr>>              also "=", "+=", "-=", "*=", "/=", "%="
//   <<if expr>> <<elseif expr>> <<else>> <<endif>>
//   <<stop>>                        ends the dialogue
//   [[Text|Node]]  [[Node]]         options shown when the node body ends; a lone [[Node]] jumps
//   -> Text <<if expr>> #line:abc   shortcut options; the option's body is the more indented
//                                   lines under it
//   // comment
// Expressions: numbers, "strings", true, false, null, $variables, visited("Node"), parentheses,
// + - * / %, unary -, == != > < >= <= (also is eq neq gt lt gte lte, and "=" as equality),
// and or xor not (also && || ^ !).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Yarn.Runtime
{
	internal sealed class DialogueParseException : Exception
	{
		public DialogueParseException(string message) : base(message) { }
	}

	internal static class SourceCompiler
	{
		public const string LineIdPrefix = "line:";

		public static CompiledProgram Compile(string text, string fileName, string onlyConsiderNode)
		{
			if (text == null) throw new ArgumentNullException("text");
			var program = new CompiledProgram();
			var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
			var lineIdCounter = 0;

			var headers = new Dictionary<string, string>();
			var headerStart = -1;
			List<SourceLine> body = null;
			var bodyStart = -1;

			for (var i = 0; i < lines.Length; i++) {
				var raw = lines[i];
				var trimmed = raw.Trim();
				if (body == null) {
					if (trimmed.Length == 0 || trimmed.StartsWith("//")) continue;
					if (trimmed == "---") {
						body = new List<SourceLine>();
						bodyStart = i + 1;
						continue;
					}
					if (trimmed == "===") continue;
					var colon = trimmed.IndexOf(':');
					if (colon <= 0) throw new DialogueParseException(fileName + ":" + (i + 1) + ": expected a 'key: value' header or '---', found: " + trimmed);
					if (headerStart == -1) headerStart = i + 1;
					headers[trimmed.Substring(0, colon).Trim()] = trimmed.Substring(colon + 1).Trim();
				} else if (trimmed == "===") {
					AddNode(program, fileName, headers, headerStart, body, onlyConsiderNode, ref lineIdCounter);
					headers = new Dictionary<string, string>();
					headerStart = -1;
					body = null;
				} else {
					body.Add(new SourceLine(raw, i + 1));
				}
			}

			// A last node without its closing "===" still counts.
			if (body != null) {
				AddNode(program, fileName, headers, headerStart == -1 ? bodyStart : headerStart, body, onlyConsiderNode, ref lineIdCounter);
			} else if (headers.Count > 0) {
				throw new DialogueParseException(fileName + ":" + headerStart + ": node header without a '---' body.");
			}

			return program;
		}

		private static void AddNode(CompiledProgram program, string fileName, Dictionary<string, string> headers, int line, List<SourceLine> body, string onlyConsiderNode, ref int lineIdCounter)
		{
			string title;
			if (!headers.TryGetValue("title", out title) || string.IsNullOrEmpty(title)) throw new DialogueParseException(fileName + ":" + line + ": node without a title.");
			if (program.Nodes.ContainsKey(title)) throw new DialogueParseException(fileName + ":" + line + ": duplicate node name " + title + ".");
			if (onlyConsiderNode != null && onlyConsiderNode != title) return;

			var node = new CompiledNode(title);
			foreach (var header in headers) {
				if (header.Key != "title") node.Headers[header.Key] = header.Value;
			}
			new NodeCompiler(fileName, node, body, lineIdCounter).Compile(out lineIdCounter);
			program.Add(node);
		}

		internal sealed class SourceLine
		{
			public readonly string Text;
			public readonly int Number;

			public SourceLine(string text, int number)
			{
				Text = text;
				Number = number;
			}
		}

		private enum SegmentKind
		{
			Text,
			Command,
			Option,
			Shortcut
		}

		private sealed class Segment
		{
			public SegmentKind Kind;
			public string Text;
			public string Condition;
			public string LineId;
			public int Indent;
			public int Line;
		}

		private sealed class NodeCompiler
		{
			private readonly string _fileName;
			private readonly CompiledNode _node;
			private readonly List<Segment> _segments = new List<Segment>();
			private readonly List<Instruction> _code;
			private int _pos;
			private int _lineIdCounter;

			public NodeCompiler(string fileName, CompiledNode node, List<SourceLine> body, int lineIdCounter)
			{
				_fileName = fileName;
				_node = node;
				_code = node.Code;
				_lineIdCounter = lineIdCounter;
				foreach (var line in body) SplitLine(line);
			}

			public void Compile(out int lineIdCounter)
			{
				_pos = 0;
				ParseBlock(_segments.Count, false);
				Emit(OpCode.EndNode);
				lineIdCounter = _lineIdCounter;
			}

			private Exception Error(int line, string message)
			{
				return new DialogueParseException(_fileName + ":" + line + " (node " + _node.Name + "): " + message);
			}

			private int Emit(OpCode op, string a = null, string b = null, string c = null)
			{
				var instruction = new Instruction(op);
				instruction.A = a;
				instruction.B = b;
				instruction.C = c;
				_code.Add(instruction);
				return _code.Count - 1;
			}

			private string NextLineId(string taggedId)
			{
				if (taggedId != null) return taggedId;
				var id = _fileName + "-" + _node.Name + "-" + _lineIdCounter.ToString(CultureInfo.InvariantCulture);
				_lineIdCounter++;
				return id;
			}

			private static int MeasureIndent(string text, out string content)
			{
				var indent = 0;
				var i = 0;
				for (; i < text.Length; i++) {
					if (text[i] == ' ') indent += 1;
					else if (text[i] == '\t') indent += 4;
					else break;
				}
				content = text.Substring(i).TrimEnd();
				return indent;
			}

			/// <summary>
			/// Removes trailing "#tag" words; returns the "line:" tag, if any, as the line id.
			/// </summary>
			private static string StripTags(ref string text)
			{
				string lineId = null;
				var rest = text.TrimEnd();
				while (true) {
					var space = rest.LastIndexOfAny(new[] { ' ', '\t' });
					var word = rest.Substring(space + 1);
					if (word.Length < 2 || word[0] != '#') break;
					if (word.StartsWith("#" + LineIdPrefix)) lineId = word.Substring(1);
					rest = space < 0 ? string.Empty : rest.Substring(0, space).TrimEnd();
					if (rest.Length == 0) break;
				}
				text = rest.Trim();
				return lineId;
			}

			private void SplitLine(SourceLine line)
			{
				string content;
				var indent = MeasureIndent(line.Text, out content);
				if (content.Length == 0 || content.StartsWith("//")) return;

				if (content.StartsWith("->")) {
					var rest = content.Substring(2);
					string condition = null;
					var ifStart = rest.IndexOf("<<if", StringComparison.Ordinal);
					if (ifStart >= 0) {
						var ifEnd = rest.IndexOf(">>", ifStart, StringComparison.Ordinal);
						if (ifEnd < 0) throw Error(line.Number, "unclosed '<<' in shortcut option.");
						condition = rest.Substring(ifStart + 4, ifEnd - ifStart - 4).Trim();
						rest = rest.Substring(0, ifStart) + " " + rest.Substring(ifEnd + 2);
					}
					var id = StripTags(ref rest);
					if (rest.Length == 0) throw Error(line.Number, "shortcut option without text.");
					_segments.Add(new Segment { Kind = SegmentKind.Shortcut, Text = rest, Condition = condition, LineId = id, Indent = indent, Line = line.Number });
					return;
				}

				var remaining = content;
				while (true) {
					remaining = remaining.TrimStart();
					if (remaining.Length == 0) break;
					if (remaining.StartsWith("<<")) {
						var close = remaining.IndexOf(">>", 2, StringComparison.Ordinal);
						if (close < 0) throw Error(line.Number, "unclosed '<<'.");
						_segments.Add(new Segment { Kind = SegmentKind.Command, Text = remaining.Substring(2, close - 2).Trim(), Indent = indent, Line = line.Number });
						remaining = remaining.Substring(close + 2);
					} else if (remaining.StartsWith("[[")) {
						var close = remaining.IndexOf("]]", 2, StringComparison.Ordinal);
						if (close < 0) throw Error(line.Number, "unclosed '[['.");
						var segment = new Segment { Kind = SegmentKind.Option, Text = remaining.Substring(2, close - 2), Indent = indent, Line = line.Number };
						remaining = remaining.Substring(close + 2);
						// Hashtags straight after the option belong to it.
						var tail = remaining.TrimStart();
						if (tail.StartsWith("#")) {
							var end = NextMarkup(tail);
							var tags = tail.Substring(0, end);
							var tagText = "x " + tags;
							segment.LineId = StripTags(ref tagText);
							remaining = tail.Substring(end);
						}
						_segments.Add(segment);
					} else {
						var end = NextMarkup(remaining);
						var text = remaining.Substring(0, end);
						var id = StripTags(ref text);
						if (text.Length > 0) _segments.Add(new Segment { Kind = SegmentKind.Text, Text = text, LineId = id, Indent = indent, Line = line.Number });
						remaining = remaining.Substring(end);
					}
				}
			}

			private static int NextMarkup(string text)
			{
				var command = text.IndexOf("<<", StringComparison.Ordinal);
				var option = text.IndexOf("[[", StringComparison.Ordinal);
				if (command < 0) command = text.Length;
				if (option < 0) option = text.Length;
				return Math.Min(command, option);
			}

			private static string Keyword(string commandText, out string rest)
			{
				var i = 0;
				while (i < commandText.Length && !char.IsWhiteSpace(commandText[i]) && commandText[i] != '(') i++;
				var word = commandText.Substring(0, i);
				rest = commandText.Substring(i).Trim();
				if (word == "else" && (rest == "if" || rest.StartsWith("if ") || rest.StartsWith("if("))) {
					rest = rest.Substring(2).Trim();
					return "elseif";
				}
				return word;
			}

			private static bool IsIfContinuation(Segment segment)
			{
				if (segment.Kind != SegmentKind.Command) return false;
				string rest;
				var keyword = Keyword(segment.Text, out rest);
				return keyword == "elseif" || keyword == "else" || keyword == "endif";
			}

			private void ParseBlock(int end, bool inIf)
			{
				while (_pos < end) {
					var segment = _segments[_pos];
					if (IsIfContinuation(segment)) {
						if (inIf) return;
						throw Error(segment.Line, "<<" + segment.Text + ">> without <<if>>.");
					}
					if (segment.Kind == SegmentKind.Shortcut) {
						ParseShortcutGroup(segment.Indent, end);
						continue;
					}
					_pos++;
					switch (segment.Kind) {
						case SegmentKind.Text:
							Emit(OpCode.Line, segment.Text, NextLineId(segment.LineId));
							break;
						case SegmentKind.Option:
							ParseOption(segment);
							break;
						case SegmentKind.Command:
							string rest;
							switch (Keyword(segment.Text, out rest)) {
								case "if":
									ParseIf(segment, rest, end);
									break;
								case "set":
									ParseSet(segment, rest);
									break;
								case "stop":
									Emit(OpCode.Stop);
									break;
								default:
									if (segment.Text.Length == 0) throw Error(segment.Line, "empty command.");
									Emit(OpCode.Command, segment.Text);
									break;
							}
							break;
					}
				}
			}

			private void ParseOption(Segment segment)
			{
				string text = null;
				string destination;
				var bar = segment.Text.IndexOf('|');
				if (bar >= 0) {
					text = segment.Text.Substring(0, bar).Trim();
					destination = segment.Text.Substring(bar + 1).Trim();
				} else {
					destination = segment.Text.Trim();
				}
				if (destination.Length == 0) throw Error(segment.Line, "option without a destination node.");
				Emit(OpCode.AddOption, text, NextLineId(segment.LineId), destination);
			}

			private void ParseIf(Segment first, string condition, int end)
			{
				var jumpsToEnd = new List<int>();
				while (true) {
					if (condition.Length == 0) throw Error(first.Line, "<<if>> without a condition.");
					new ExpressionCompiler(condition, first.Line, this).CompileExpression();
					var skip = Emit(OpCode.JumpIfFalse);
					ParseBlock(end, true);
					if (_pos >= end) throw Error(first.Line, "<<if>> without <<endif>>.");
					jumpsToEnd.Add(Emit(OpCode.Jump));
					_code[skip].Target = _code.Count;

					var segment = _segments[_pos++];
					string rest;
					var keyword = Keyword(segment.Text, out rest);
					if (keyword == "elseif") {
						first = segment;
						condition = rest;
						continue;
					}
					if (keyword == "else") {
						ParseBlock(end, true);
						if (_pos >= end) throw Error(segment.Line, "<<else>> without <<endif>>.");
						var closing = _segments[_pos++];
						if (Keyword(closing.Text, out rest) != "endif") throw Error(closing.Line, "expected <<endif>> after <<else>>, found <<" + closing.Text + ">>.");
					}
					break;
				}
				foreach (var jump in jumpsToEnd) _code[jump].Target = _code.Count;
			}

			private void ParseSet(Segment segment, string rest)
			{
				new ExpressionCompiler(rest, segment.Line, this).CompileAssignment();
			}

			private void ParseShortcutGroup(int indent, int end)
			{
				var headers = new List<Segment>();
				var bodyStarts = new List<int>();
				var bodyEnds = new List<int>();
				while (_pos < end && _segments[_pos].Kind == SegmentKind.Shortcut && _segments[_pos].Indent == indent) {
					headers.Add(_segments[_pos]);
					_pos++;
					bodyStarts.Add(_pos);
					while (_pos < end && _segments[_pos].Indent > indent) _pos++;
					bodyEnds.Add(_pos);
				}
				var groupEnd = _pos;

				var optionInstructions = new List<int>();
				foreach (var header in headers) {
					var skip = -1;
					if (header.Condition != null) {
						new ExpressionCompiler(header.Condition, header.Line, this).CompileExpression();
						skip = Emit(OpCode.JumpIfFalse);
					}
					optionInstructions.Add(Emit(OpCode.AddOption, header.Text, NextLineId(header.LineId)));
					if (skip >= 0) _code[skip].Target = _code.Count;
				}
				Emit(OpCode.ShowOptions);

				var jumpsToEnd = new List<int>();
				for (var i = 0; i < headers.Count; i++) {
					_code[optionInstructions[i]].Target = _code.Count;
					_pos = bodyStarts[i];
					ParseBlock(bodyEnds[i], false);
					jumpsToEnd.Add(Emit(OpCode.Jump));
				}
				foreach (var jump in jumpsToEnd) _code[jump].Target = _code.Count;
				_pos = groupEnd;
			}

			/// <summary>
			/// Compiles one expression (or one assignment) into stack instructions, operands first.
			/// </summary>
			private sealed class ExpressionCompiler
			{
				private readonly List<Token> _tokens;
				private readonly int _line;
				private readonly NodeCompiler _owner;
				private int _index;

				public ExpressionCompiler(string source, int line, NodeCompiler owner)
				{
					_line = line;
					_owner = owner;
					_tokens = Tokenize(source);
				}

				private enum TokenKind
				{
					Number,
					String,
					Variable,
					Word,
					Symbol,
					End
				}

				private sealed class Token
				{
					public TokenKind Kind;
					public string Text;
					public double Number;
				}

				private Exception Error(string message)
				{
					return _owner.Error(_line, message);
				}

				private List<Token> Tokenize(string source)
				{
					var tokens = new List<Token>();
					var i = 0;
					while (i < source.Length) {
						var c = source[i];
						if (char.IsWhiteSpace(c)) {
							i++;
							continue;
						}
						if (char.IsDigit(c) || (c == '.' && i + 1 < source.Length && char.IsDigit(source[i + 1]))) {
							var start = i;
							while (i < source.Length && (char.IsDigit(source[i]) || source[i] == '.')) i++;
							var numberText = source.Substring(start, i - start);
							double number;
							if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw Error("bad number " + numberText + ".");
							tokens.Add(new Token { Kind = TokenKind.Number, Text = numberText, Number = number });
							continue;
						}
						if (c == '"') {
							var builder = new StringBuilder();
							i++;
							while (true) {
								if (i >= source.Length) throw Error("unclosed string in: " + source);
								var s = source[i++];
								if (s == '"') break;
								if (s == '\\' && i < source.Length) {
									var escaped = source[i++];
									builder.Append(escaped == 'n' ? '\n' : escaped == 't' ? '\t' : escaped);
									continue;
								}
								builder.Append(s);
							}
							tokens.Add(new Token { Kind = TokenKind.String, Text = builder.ToString() });
							continue;
						}
						if (c == '$' || char.IsLetter(c) || c == '_') {
							var start = i;
							i++;
							while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_' || source[i] == '.')) i++;
							var word = source.Substring(start, i - start);
							if (c == '$') {
								if (word.Length < 2) throw Error("'$' without a variable name.");
								tokens.Add(new Token { Kind = TokenKind.Variable, Text = word });
							} else {
								tokens.Add(new Token { Kind = TokenKind.Word, Text = word });
							}
							continue;
						}
						if (i + 1 < source.Length) {
							var pair = source.Substring(i, 2);
							if (pair == "==" || pair == "!=" || pair == ">=" || pair == "<=" || pair == "&&" || pair == "||" ||
								pair == "+=" || pair == "-=" || pair == "*=" || pair == "/=" || pair == "%=") {
								tokens.Add(new Token { Kind = TokenKind.Symbol, Text = pair });
								i += 2;
								continue;
							}
						}
						if ("><!^+-*/%(),=".IndexOf(c) >= 0) {
							tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString() });
							i++;
							continue;
						}
						throw Error("unexpected character '" + c + "' in: " + source);
					}
					tokens.Add(new Token { Kind = TokenKind.End, Text = "end of expression" });
					return tokens;
				}

				private Token Peek
				{
					get { return _tokens[_index]; }
				}

				private bool Accept(params string[] texts)
				{
					var token = Peek;
					if (token.Kind != TokenKind.Symbol && token.Kind != TokenKind.Word) return false;
					foreach (var text in texts) {
						if (token.Text == text) {
							_index++;
							return true;
						}
					}
					return false;
				}

				private string AcceptAny(params string[] texts)
				{
					var token = Peek;
					if (token.Kind != TokenKind.Symbol && token.Kind != TokenKind.Word) return null;
					foreach (var text in texts) {
						if (token.Text == text) {
							_index++;
							return text;
						}
					}
					return null;
				}

				private void Expect(string text)
				{
					if (!Accept(text)) throw Error("expected '" + text + "', found '" + Peek.Text + "'.");
				}

				private void ExpectEnd()
				{
					if (Peek.Kind != TokenKind.End) throw Error("unexpected '" + Peek.Text + "' after the expression.");
				}

				private void EmitOperator(string name, int operands)
				{
					var index = _owner.Emit(OpCode.CallOperator, name);
					_owner._code[index].Target = operands;
				}

				public void CompileExpression()
				{
					ParseOr();
					ExpectEnd();
				}

				public void CompileAssignment()
				{
					var target = Peek;
					if (target.Kind != TokenKind.Variable) throw Error("<<set>> needs a $variable, found '" + target.Text + "'.");
					_index++;
					var op = AcceptAny("to", "=", "+=", "-=", "*=", "/=", "%=");
					if (op == null) throw Error("<<set>> needs 'to' or '=' after " + target.Text + ".");
					string combine = null;
					switch (op) {
						case "+=": combine = "Add"; break;
						case "-=": combine = "Minus"; break;
						case "*=": combine = "Multiply"; break;
						case "/=": combine = "Divide"; break;
						case "%=": combine = "Modulo"; break;
					}
					if (combine != null) _owner.Emit(OpCode.PushVariable, target.Text);
					ParseOr();
					ExpectEnd();
					if (combine != null) EmitOperator(combine, 2);
					_owner.Emit(OpCode.StoreVariable, target.Text);
				}

				private void ParseOr()
				{
					ParseXor();
					while (Accept("or", "||")) {
						ParseXor();
						EmitOperator("Or", 2);
					}
				}

				private void ParseXor()
				{
					ParseAnd();
					while (Accept("xor", "^")) {
						ParseAnd();
						EmitOperator("Xor", 2);
					}
				}

				private void ParseAnd()
				{
					ParseEquality();
					while (Accept("and", "&&")) {
						ParseEquality();
						EmitOperator("And", 2);
					}
				}

				private void ParseEquality()
				{
					ParseRelational();
					while (true) {
						var op = AcceptAny("==", "is", "eq", "=", "!=", "neq");
						if (op == null) return;
						ParseRelational();
						EmitOperator(op == "!=" || op == "neq" ? "NotEqualTo" : "EqualTo", 2);
					}
				}

				private void ParseRelational()
				{
					ParseAdditive();
					while (true) {
						var op = AcceptAny(">=", "<=", ">", "<", "gte", "lte", "gt", "lt");
						if (op == null) return;
						ParseAdditive();
						switch (op) {
							case ">": case "gt": EmitOperator("GreaterThan", 2); break;
							case "<": case "lt": EmitOperator("LessThan", 2); break;
							case ">=": case "gte": EmitOperator("GreaterThanOrEqualTo", 2); break;
							default: EmitOperator("LessThanOrEqualTo", 2); break;
						}
					}
				}

				private void ParseAdditive()
				{
					ParseMultiplicative();
					while (true) {
						var op = AcceptAny("+", "-");
						if (op == null) return;
						ParseMultiplicative();
						EmitOperator(op == "+" ? "Add" : "Minus", 2);
					}
				}

				private void ParseMultiplicative()
				{
					ParseUnary();
					while (true) {
						var op = AcceptAny("*", "/", "%");
						if (op == null) return;
						ParseUnary();
						EmitOperator(op == "*" ? "Multiply" : op == "/" ? "Divide" : "Modulo", 2);
					}
				}

				private void ParseUnary()
				{
					if (Accept("not", "!")) {
						ParseUnary();
						EmitOperator("Not", 1);
						return;
					}
					if (Accept("-")) {
						ParseUnary();
						EmitOperator("UnaryMinus", 1);
						return;
					}
					ParsePrimary();
				}

				private void ParsePrimary()
				{
					var token = Peek;
					switch (token.Kind) {
						case TokenKind.Number: {
							_index++;
							var index = _owner.Emit(OpCode.PushNumber);
							_owner._code[index].Number = token.Number;
							return;
						}
						case TokenKind.String:
							_index++;
							_owner.Emit(OpCode.PushString, token.Text);
							return;
						case TokenKind.Variable:
							_index++;
							_owner.Emit(OpCode.PushVariable, token.Text);
							return;
						case TokenKind.Word: {
							_index++;
							switch (token.Text) {
								case "true":
								case "false": {
									var index = _owner.Emit(OpCode.PushBool);
									_owner._code[index].Number = token.Text == "true" ? 1 : 0;
									return;
								}
								case "null":
									_owner.Emit(OpCode.PushNull);
									return;
							}
							Expect("(");
							var arguments = 0;
							if (!Accept(")")) {
								do {
									ParseOr();
									arguments++;
								} while (Accept(","));
								Expect(")");
							}
							int expected;
							if (!DialogueFunctions.TryGetParameterCount(token.Text, out expected)) throw Error("unknown function " + token.Text + ".");
							if (expected != arguments) throw Error("function " + token.Text + " takes " + expected + " argument(s), found " + arguments + ".");
							var call = _owner.Emit(OpCode.CallFunction, token.Text);
							_owner._code[call].Target = arguments;
							return;
						}
						case TokenKind.Symbol:
							if (token.Text == "(") {
								_index++;
								ParseOr();
								Expect(")");
								return;
							}
							break;
					}
					throw Error("unexpected '" + token.Text + "' in expression.");
				}
			}
		}
	}

	/// <summary>
	/// The functions an expression may call and the operators it compiles to, evaluated on Values.
	/// </summary>
	internal static class DialogueFunctions
	{
		public static bool TryGetParameterCount(string name, out int count)
		{
			// Only visited is known here, so a call to any other function fails compilation with
			// "unknown function". The real Yarn runtime also lets the game register its own
			// functions in its library, and this stub offers no way to do that.
			switch (name) {
				case "visited":
					count = 1;
					return true;
				default:
					count = 0;
					return false;
			}
		}

		public static Value CallOperator(string name, Value[] operands)
		{
			var a = operands[0];
			var b = operands.Length > 1 ? operands[1] : null;
			switch (name) {
				case "EqualTo": return new Value(a.LooselyEquals(b));
				case "NotEqualTo": return new Value(!a.LooselyEquals(b));
				case "GreaterThan": return new Value(a.CompareTo(b) > 0);
				case "LessThan": return new Value(a.CompareTo(b) < 0);
				case "GreaterThanOrEqualTo": return new Value(a.CompareTo(b) >= 0);
				case "LessThanOrEqualTo": return new Value(a.CompareTo(b) <= 0);
				case "And": return new Value(a.AsBool && b.AsBool);
				case "Or": return new Value(a.AsBool || b.AsBool);
				case "Xor": return new Value(a.AsBool ^ b.AsBool);
				case "Not": return new Value(!a.AsBool);
				case "UnaryMinus": return new Value(-a.AsNumber);
				case "Add":
					// Text joins when either side is text; everything else adds as numbers.
					if (a.type == Value.Type.String || b.type == Value.Type.String) return new Value(a.AsString + b.AsString);
					return new Value(a.AsNumber + b.AsNumber);
				case "Minus": return new Value(a.AsNumber - b.AsNumber);
				case "Multiply": return new Value(a.AsNumber * b.AsNumber);
				case "Divide": return new Value(a.AsNumber / b.AsNumber);
				case "Modulo": return new Value(a.AsNumber % b.AsNumber);
				default: throw new InvalidOperationException("Unknown dialogue operator " + name + ".");
			}
		}
	}
}
