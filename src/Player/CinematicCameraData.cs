/*
 * One cinematic camera keyframe, holding position, heading, field of view and shoulder factor,
 * with the blob storage that CinematicCamera's Store and Restore use. The parameterless
 * constructor leaves default values until Restore fills them.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Player {
	public sealed class CinematicCameraData {
		public CinematicCameraData(Vector3D position, Heading heading, float fieldOfView, float shoulderFactor) {
			Position = position;
			Heading = heading;
			FieldOfView = fieldOfView;
			ShoulderFactor = shoulderFactor;
		}

		public CinematicCameraData() {

		}

		public Vector3D Position {
			get;
			private set;
		}

		public Heading Heading {
			get;
			private set;
		}

		public float FieldOfView {
			get;
			private set;
		}

		public float ShoulderFactor {
			get;
			private set;
		}

		public void Store(Blob blob) {
			blob.FetchBlob("position").SetVector3D(Position);
			Heading.ToBlob(blob.FetchBlob("heading"));
			blob.SetDouble("fieldOfView", FieldOfView);
			blob.SetDouble("shoulderFactor", ShoulderFactor);
		}

		public void Restore(Blob blob) {
			Position = blob.FetchBlob("position").GetVector3D();
			Heading = Heading.FromBlob(blob.FetchBlob("heading"));
			// Missing keys restore a field of view of 75 and a shoulder factor of 0.
			FieldOfView = (float)blob.GetDouble("fieldOfView", 75);
			ShoulderFactor = (float)blob.GetDouble("shoulderFactor", 0);
		}
	}
}
