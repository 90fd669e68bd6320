/*
 * Sets whether plants wither. With no argument it flips the current setting; otherwise it uses the
 * parsed truth value.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {

	internal sealed class PlantWitheringCommand : ICommandBuilder {

		public string Kind => "plantwithering";
		public string Usage => "commands.disablewithering.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
			var b = !api.Facade().GetWitheringPlants();
			// b starts as the flipped value. An argument that is present but cannot be parsed
			// returns invalidArgs before anything changes.
			if (bits.Length >= 2 && !Truthiness.TryParse(bits[1], out b)) {
				responseParams = new object[0];
				return "commands.invalidArgs";
			}
			api.Facade().SetWitheringPlants(b);
			responseParams = new object[] { b ? "on" : "off" };
			return "commands.plantWithering.success";
		}

	}
}
