// Replacement of the Yarn dialogue runtime (namespace Yarn), written for this project from the
// callers in src/Behavior/Conversation (DialogueDatabase, DialogueState, NPCConversationState and
// the dialogue commands): loads dialogue files (as text, or in the compiled form this runtime
// writes) and runs a node, yielding each line, command, option set and node end to the game.
using System;
using System.Collections.Generic;
using System.IO;
using Yarn.Runtime;

namespace Yarn
{
	public delegate void OptionChooser(int selectedOptionIndex);

	public struct Line
	{
		public string text;
	}

	public struct Command
	{
		public string text;
	}

	public struct Options
	{
		public List<string> options;
	}

	public class Dialogue
	{
		public const string DefaultStart = "Start";

		public abstract class RunnerResult { }

		public class LineResult : RunnerResult
		{
			public Line line;
			/// <summary>The line's "line:..." tag, or a generated id when the line has none.</summary>
			public string localisationHash;

			public LineResult(string text, string localisationHash)
			{
				line = new Line { text = text };
				this.localisationHash = localisationHash;
			}
		}

		public class CommandResult : RunnerResult
		{
			public Command command;

			public CommandResult(string text)
			{
				command = new Command { text = text };
			}
		}

		public class OptionSetResult : RunnerResult
		{
			public Options options;
			/// <summary>The options' ids, index-aligned with options.</summary>
			public Options optionLocalisationHashes;
			/// <summary>Call with the chosen index before moving the runner on.</summary>
			public OptionChooser setSelectedOptionDelegate;

			public OptionSetResult(List<string> options, List<string> hashes, OptionChooser chooser)
			{
				this.options = new Options { options = options };
				optionLocalisationHashes = new Options { options = hashes };
				setSelectedOptionDelegate = chooser;
			}
		}

		public class NodeCompleteResult : RunnerResult
		{
			/// <summary>The node the dialogue goes on to, or null when the dialogue ends.</summary>
			public string nextNode;

			public NodeCompleteResult(string nextNode)
			{
				this.nextNode = nextNode;
			}
		}

		public Action<string> LogDebugMessage;
		public Action<string> LogErrorMessage;

		private readonly VariableStorage _continuity;

		private readonly CompiledProgram _program = new CompiledProgram();
		private readonly Dictionary<string, int> _visitedNodeCount = new Dictionary<string, int>();
		private Execution _currentExecution;

		public Dialogue(VariableStorage continuity)
		{
			if (continuity == null) throw new ArgumentNullException("continuity");
			_continuity = continuity;
			LogDebugMessage = delegate { };
			LogErrorMessage = delegate { };
		}

		/// <summary>
		/// Node names in file order.
		/// </summary>
		public IEnumerable<string> allNodes
		{
			get { return _program.NodeOrder.ToArray(); }
		}

		/// <summary>
		/// Compiles dialogue text and adds its nodes to the loaded ones (a node of the same name
		/// already loaded is replaced). Throws on a malformed file.
		/// </summary>
		public void LoadString(string text, string fileName = "<input>", bool showTokens = false, bool showParseTree = false, string onlyConsiderNode = null)
		{
			var program = SourceCompiler.Compile(text, fileName, onlyConsiderNode);
			LogDebugMessage("Loaded " + program.NodeOrder.Count + " node(s) from " + fileName);
			_program.Include(program);
		}

		/// <summary>
		/// Reads a program that GetCompiledProgram wrote and adds its nodes to the loaded ones.
		/// </summary>
		public void LoadCompiledProgram(Stream stream, string fileName)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			var program = CompiledProgram.Read(stream, fileName);
			LogDebugMessage("Loaded " + program.NodeOrder.Count + " compiled node(s) from " + fileName);
			_program.Include(program);
		}

		/// <summary>
		/// The loaded nodes in the compiled form that LoadCompiledProgram reads.
		/// </summary>
		public byte[] GetCompiledProgram()
		{
			return _program.Write();
		}

		public bool NodeExists(string nodeName)
		{
			return nodeName != null && _program.Nodes.ContainsKey(nodeName);
		}

		/// <summary>
		/// Every command text in the node, whichever branch or option holds it, in file order.
		/// </summary>
		public IEnumerable<string> GetCommandsForNode(string nodeName)
		{
			CompiledNode node;
			if (nodeName == null || !_program.Nodes.TryGetValue(nodeName, out node)) throw new KeyNotFoundException("No node named " + nodeName);
			var commands = new List<string>();
			foreach (var instruction in node.Code) {
				if (instruction.Op == OpCode.Command) commands.Add(instruction.A);
			}
			return commands;
		}

		public void UnloadAll(bool clearVisitedNodes = true)
		{
			Stop();
			_program.Clear();
			if (clearVisitedNodes) _visitedNodeCount.Clear();
		}

		/// <summary>
		/// Ends the run in progress; its runner yields nothing more.
		/// </summary>
		public void Stop()
		{
			if (_currentExecution != null) _currentExecution.Stopped = true;
		}

		/// <summary>
		/// Runs from the named node. Each result is available as Current after MoveNext: a line, a
		/// command, an option set (choose through its delegate before the next MoveNext), or a
		/// node end. The runner ends after the node end whose nextNode is null.
		/// </summary>
		public IEnumerable<RunnerResult> Run(string startNode = DefaultStart)
		{
			if (startNode == null) throw new ArgumentNullException("startNode");
			return RunInner(startNode);
		}

		private sealed class Execution
		{
			public bool Stopped;
		}

		private IEnumerable<RunnerResult> RunInner(string startNode)
		{
			var execution = new Execution();
			if (_currentExecution != null) _currentExecution.Stopped = true;
			_currentExecution = execution;

			CompiledNode node;
			if (!_program.Nodes.TryGetValue(startNode, out node)) {
				LogErrorMessage("No node named " + startNode);
				execution.Stopped = true;
				yield break;
			}
			LogDebugMessage("Running node " + node.Name);

			var stack = new Stack<Value>();
			var options = new List<Instruction>();
			var pc = 0;

			while (!execution.Stopped) {
				if (pc >= node.Code.Count) {
					LogErrorMessage("Node " + node.Name + " ran past its end.");
					break;
				}
				var instruction = node.Code[pc++];
				string nextNode = null;
				var leaveNode = false;

				switch (instruction.Op) {
					case OpCode.Line:
						yield return new LineResult(instruction.A, instruction.B);
						break;

					case OpCode.Command:
						yield return new CommandResult(instruction.A);
						break;

					case OpCode.PushNumber:
						stack.Push(new Value(instruction.Number));
						break;

					case OpCode.PushString:
						stack.Push(new Value(instruction.A));
						break;

					case OpCode.PushBool:
						stack.Push(new Value(instruction.Number != 0));
						break;

					case OpCode.PushNull:
						stack.Push(Value.NULL);
						break;

					case OpCode.PushVariable:
						stack.Push(_continuity.GetValue(instruction.A) ?? Value.NULL);
						break;

					case OpCode.StoreVariable:
						_continuity.SetValue(instruction.A, stack.Pop());
						break;

					case OpCode.CallOperator: {
						var operands = new Value[instruction.Target];
						for (var i = operands.Length - 1; i >= 0; i--) operands[i] = stack.Pop();
						stack.Push(DialogueFunctions.CallOperator(instruction.A, operands));
						break;
					}

					case OpCode.CallFunction: {
						var arguments = new Value[instruction.Target];
						for (var i = arguments.Length - 1; i >= 0; i--) arguments[i] = stack.Pop();
						stack.Push(CallFunction(instruction.A, arguments));
						break;
					}

					case OpCode.Jump:
						pc = instruction.Target;
						break;

					case OpCode.JumpIfFalse:
						if (!stack.Pop().AsBool) pc = instruction.Target;
						break;

					case OpCode.AddOption:
						options.Add(instruction);
						break;

					case OpCode.ShowOptions: {
						// Shortcut options: with none available the node just goes on.
						if (options.Count == 0) break;
						var chosen = new int[] { -1 };
						var shown = options.ToArray();
						options.Clear();
						yield return MakeOptionSet(shown, chosen);
						if (execution.Stopped) break;
						if (chosen[0] < 0) {
							LogErrorMessage("Cannot continue running dialogue. Still waiting on option selection.");
							execution.Stopped = true;
							break;
						}
						pc = shown[chosen[0]].Target;
						break;
					}

					case OpCode.EndNode: {
						leaveNode = true;
						if (options.Count == 0) break;
						var shown = options.ToArray();
						options.Clear();
						// A lone [[Node]] without text is a jump, not a choice.
						if (shown.Length == 1 && shown[0].A == null) {
							nextNode = shown[0].C;
							break;
						}
						var chosen = new int[] { -1 };
						yield return MakeOptionSet(shown, chosen);
						if (execution.Stopped) {
							leaveNode = false;
							break;
						}
						if (chosen[0] < 0) {
							LogErrorMessage("Cannot continue running dialogue. Still waiting on option selection.");
							execution.Stopped = true;
							leaveNode = false;
							break;
						}
						nextNode = shown[chosen[0]].C;
						break;
					}

					case OpCode.Stop:
						leaveNode = true;
						break;

					default:
						throw new InvalidOperationException("Unknown instruction " + instruction.Op + " in node " + node.Name);
				}

				if (!leaveNode) continue;

				int count;
				_visitedNodeCount.TryGetValue(node.Name, out count);
				_visitedNodeCount[node.Name] = count + 1;

				yield return new NodeCompleteResult(nextNode);
				if (nextNode == null || execution.Stopped) break;

				if (!_program.Nodes.TryGetValue(nextNode, out node)) {
					LogErrorMessage("No node named " + nextNode);
					break;
				}
				LogDebugMessage("Running node " + node.Name);
				stack.Clear();
				pc = 0;
			}

			execution.Stopped = true;
			if (_currentExecution == execution) _currentExecution = null;
		}

		private static OptionSetResult MakeOptionSet(Instruction[] shown, int[] chosen)
		{
			var texts = new List<string>(shown.Length);
			var hashes = new List<string>(shown.Length);
			foreach (var option in shown) {
				texts.Add(option.A ?? option.C);
				hashes.Add(option.B);
			}
			return new OptionSetResult(texts, hashes, delegate(int index) {
				if (index < 0 || index >= shown.Length) throw new ArgumentOutOfRangeException("index", "Option " + index + " of " + shown.Length);
				chosen[0] = index;
			});
		}

		private Value CallFunction(string name, Value[] arguments)
		{
			switch (name) {
				case "visited": {
					int count;
					return new Value(_visitedNodeCount.TryGetValue(arguments[0].AsString, out count) && count > 0);
				}
				default:
					throw new InvalidOperationException("Unknown dialogue function " + name);
			}
		}
	}
}
