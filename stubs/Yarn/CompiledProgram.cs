// Replacement of the Yarn dialogue runtime (namespace Yarn), written for this project: the compiled
// form of a dialogue file. Each node becomes a flat list of instructions (lines, commands, stack
// operations for expressions, jumps, options). Dialogue.GetCompiledProgram writes it as bytes and
// Dialogue.LoadCompiledProgram reads those bytes back; only this runtime reads or writes the form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Yarn.Runtime
{
	internal enum OpCode : byte
	{
		/// <summary>A: text, B: localisation id.</summary>
		Line,
		/// <summary>A: command text.</summary>
		Command,
		/// <summary>Number: the value.</summary>
		PushNumber,
		/// <summary>A: the value.</summary>
		PushString,
		/// <summary>Number: 1 for true, 0 for false.</summary>
		PushBool,
		PushNull,
		/// <summary>A: variable name, with its '$'.</summary>
		PushVariable,
		/// <summary>A: variable name; pops the value to store.</summary>
		StoreVariable,
		/// <summary>A: operator name; Target: operand count.</summary>
		CallOperator,
		/// <summary>A: function name; Target: argument count.</summary>
		CallFunction,
		/// <summary>Target: instruction index.</summary>
		Jump,
		/// <summary>Target: instruction index taken when the popped value reads false.</summary>
		JumpIfFalse,
		/// <summary>A: shown text (null for a bare [[Node]]), B: localisation id, C: destination
		/// node, or null for a shortcut option whose body starts at Target.</summary>
		AddOption,
		/// <summary>Shows the shortcut options gathered so far and jumps to the chosen body.</summary>
		ShowOptions,
		/// <summary>End of a node body: shows the gathered [[options]] and runs the chosen node,
		/// follows a lone bare [[Node]] at once, or ends the dialogue when there are none.</summary>
		EndNode,
		/// <summary>Ends the dialogue (&lt;&lt;stop&gt;&gt;).</summary>
		Stop
	}

	internal sealed class Instruction
	{
		public OpCode Op;
		public string A;
		public string B;
		public string C;
		public double Number;
		public int Target;

		public Instruction(OpCode op)
		{
			Op = op;
		}
	}

	internal sealed class CompiledNode
	{
		public string Name;
		public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
		public readonly List<Instruction> Code = new List<Instruction>();

		public CompiledNode(string name)
		{
			Name = name;
		}
	}

	internal sealed class CompiledProgram
	{
		private const string Magic = "YarnReplacementProgram";
		private const int FormatVersion = 1;

		// Insertion order is kept so that node listings follow the file.
		public readonly List<string> NodeOrder = new List<string>();
		public readonly Dictionary<string, CompiledNode> Nodes = new Dictionary<string, CompiledNode>();

		/// <summary>
		/// Adds or replaces a node; a replaced node keeps its place in the listing.
		/// </summary>
		public void Add(CompiledNode node)
		{
			if (!Nodes.ContainsKey(node.Name)) NodeOrder.Add(node.Name);
			Nodes[node.Name] = node;
		}

		public void Include(CompiledProgram other)
		{
			foreach (var name in other.NodeOrder) Add(other.Nodes[name]);
		}

		public void Clear()
		{
			NodeOrder.Clear();
			Nodes.Clear();
		}

		public byte[] Write()
		{
			using (var stream = new MemoryStream()) {
				using (var writer = new BinaryWriter(stream, Encoding.UTF8)) {
					writer.Write(Magic);
					writer.Write(FormatVersion);
					writer.Write(NodeOrder.Count);
					foreach (var name in NodeOrder) {
						var node = Nodes[name];
						writer.Write(node.Name);
						writer.Write(node.Headers.Count);
						foreach (var header in node.Headers) {
							writer.Write(header.Key);
							writer.Write(header.Value);
						}
						writer.Write(node.Code.Count);
						foreach (var instruction in node.Code) {
							writer.Write((byte)instruction.Op);
							WriteNullable(writer, instruction.A);
							WriteNullable(writer, instruction.B);
							WriteNullable(writer, instruction.C);
							writer.Write(instruction.Number);
							writer.Write(instruction.Target);
						}
					}
				}
				return stream.ToArray();
			}
		}

		public static CompiledProgram Read(Stream stream, string fileName)
		{
			var program = new CompiledProgram();
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
				string magic;
				try {
					magic = reader.ReadString();
				} catch (Exception e) {
					throw new InvalidDataException(fileName + " is not a compiled dialogue program.", e);
				}
				if (magic != Magic) throw new InvalidDataException(fileName + " is not a compiled dialogue program.");
				var version = reader.ReadInt32();
				if (version != FormatVersion) throw new InvalidDataException(fileName + " has compiled program version " + version + ", expected " + FormatVersion + ".");
				var nodeCount = reader.ReadInt32();
				for (var n = 0; n < nodeCount; n++) {
					var node = new CompiledNode(reader.ReadString());
					var headerCount = reader.ReadInt32();
					for (var h = 0; h < headerCount; h++) {
						var key = reader.ReadString();
						node.Headers[key] = reader.ReadString();
					}
					var codeCount = reader.ReadInt32();
					for (var c = 0; c < codeCount; c++) {
						var op = reader.ReadByte();
						if (op > (byte)OpCode.Stop) throw new InvalidDataException(fileName + ": unknown instruction " + op + " in node " + node.Name + ".");
						var instruction = new Instruction((OpCode)op);
						instruction.A = ReadNullable(reader);
						instruction.B = ReadNullable(reader);
						instruction.C = ReadNullable(reader);
						instruction.Number = reader.ReadDouble();
						instruction.Target = reader.ReadInt32();
						node.Code.Add(instruction);
					}
					if (program.Nodes.ContainsKey(node.Name)) throw new InvalidDataException(fileName + ": duplicate node " + node.Name + ".");
					program.Add(node);
				}
			}
			return program;
		}

		private static void WriteNullable(BinaryWriter writer, string value)
		{
			writer.Write(value != null);
			if (value != null) writer.Write(value);
		}

		private static string ReadNullable(BinaryReader reader)
		{
			return reader.ReadBoolean() ? reader.ReadString() : null;
		}
	}
}
