/*
 * Plain value holding a control's Down and click flags, Force and two timesteps. Equals compares
 * all six fields exactly, including the float Force, while ToString leaves out UpTimestep.
 */
using System;
using Plukit.Base;

namespace Dornenor.Logic {
	public struct ControlState : IEquatable<ControlState> {
		public bool Down;
		public bool DownClick;
		public float Force;
		public bool UpClick;
		public Timestep DownTimestep;
		public Timestep UpTimestep;

		public bool Equals(ControlState other) {
			return Down == other.Down
				&& DownClick == other.DownClick
				&& Force == other.Force
				&& UpClick == other.UpClick
				&& DownTimestep.Equals(other.DownTimestep)
				&& UpTimestep.Equals(other.UpTimestep);
		}

		public override string ToString() {
			return "{" + Down + ":" + DownClick + ":" + Force + ":" + UpClick + ":" + DownTimestep + "}";
		}
	}
}
