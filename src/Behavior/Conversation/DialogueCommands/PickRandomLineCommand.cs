/*
 * Dialogue command that hands the raw tokens to api.PickRandomLine and forwards each timestep it
 * yields. Verify accepts any input.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class PickRandomLineCommand : IDialogueCommandBuilder
	{
	    public static string KindCode = "pickRandomLine";
	    /// <summary>
	    /// KindCodeEnd names a closing marker, but this class neither registers it nor reads it.
	    /// </summary>
	    public static string KindCodeEnd = "flushRandomLine";

        public string Kind
		{
			get
			{
				return KindCode;
			}
		}
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            foreach (var pick in api.PickRandomLine(bits)) yield return pick;
        }

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
