/*
 * Dialogue command that shows an on-screen guide to the player and records it as seen. Execute
 * puts the guide code in a blob, triggers the effect built from it on the player entity, then
 * marks the guide seen. Verify demands exactly one argument.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Effects;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class ShowOnScreenGuideCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "showOnScreenGuide";
			}
		}
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var guideBlob = BlobAllocator.Blob(true);
            guideBlob.SetString("guide", bits[1]);

            var effect = ShowOnScreenGuideEffectBuilder.BuildTrigger(guideBlob);
            api.PlayerEntity.Effects.Trigger(effect);

            api.PlayerEntity.PlayerEntityLogic.MarkOnScreenGuideSeen(bits[1]);

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		    // Exactly two tokens are accepted, so extra arguments also fail verification.
		    if (bits.Length != 2)
            {
                throw new System.Exception("Invalid number of arguments for showOnScreenGuide. Needs: guideCode");
            }
		}
	}
}
