/*
 * Handles the "changeShoulderFactor" command, which adjusts the player's camera shoulder factor by
 * a relative or an absolute amount taken from the config blob.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class ChangeShoulderFactorCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "changeShoulderFactor"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			// "delta" wins when both keys are present, and with neither key the command does
			// nothing. The double is narrowed to float for the camera parameters.
			if (config.Contains("delta")) {
				var value = config.GetDouble("delta");
				logic.CameraParameters.ApplyShoulderFactorFactor((float)value);
			} else if (config.Contains("value")) {
				var value = config.GetDouble("value");
				logic.CameraParameters.ApplyShoulderFactorValue((float)value);
			}
		}
	}
}
