/*
 * Speaks the command's arguments from the caller's player entity through BaseEffects.TextToSpeech,
 * using a fixed alphabet sound code.
 */
using System.Linq;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class TextToSpeechCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "tts";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.textToSpeech.description";
			}
		}

		public bool Public
		{
			get
			{
				return false;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			responseParams = new object[0];
			Entity entity;
			if (!api.TryGetEntity(connection.ConnectionEntityId, out entity))
			{
				return "commands.playerEntityNotFound";
			}
			// Every word after the command word is joined with single spaces, so "tts hello world"
			// speaks "hello world"; with no words the text is empty.
			BaseEffects.TextToSpeech(entity, "dornenor.sound.alphabet.A", bits.Skip(1).JoinStrings(" "));
			return "commands.textToSpeech.success";
		}
	}
}
