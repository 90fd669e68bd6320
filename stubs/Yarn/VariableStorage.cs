// Replacement of the Yarn dialogue runtime (namespace Yarn), written for this project from the
// callers in src/Behavior/Conversation: where a running dialogue reads and writes its "$name"
// variables. The game keeps them in BlobYarnVariableStore; validation runs use MemoryVariableStore.
using System.Collections.Generic;

namespace Yarn
{
	public interface VariableStorage
	{
		void SetValue(string variableName, Value value);
		Value GetValue(string variableName);
	}

	public abstract class BaseVariableStorage : VariableStorage
	{
		public abstract void SetValue(string variableName, Value value);
		public abstract Value GetValue(string variableName);
		public abstract void Clear();
	}

	/// <summary>
	/// Keeps variables in a dictionary for the life of the object; an unset variable reads as null.
	/// </summary>
	public class MemoryVariableStore : BaseVariableStorage
	{
		private readonly Dictionary<string, Value> _variables = new Dictionary<string, Value>();

		public override void SetValue(string variableName, Value value)
		{
			_variables[variableName] = value ?? Value.NULL;
		}

		public override Value GetValue(string variableName)
		{
			Value value;
			return _variables.TryGetValue(variableName, out value) ? value : Value.NULL;
		}

		public override void Clear()
		{
			_variables.Clear();
		}
	}
}
