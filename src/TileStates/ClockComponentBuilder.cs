/*
 * Registers the "clock" component kind and turns a tile's clock config blob into a ClockComponent
 * whose values are fixed once read. The clock logic and painter use it to pick frames, place the
 * hand pivot and choose sounds.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Core;

internal sealed class ClockComponentBuilder : IComponentBuilder {

	public static string KindCode = "clock";

	public string Kind() {
		return KindCode;
	}

	public object Instance(Blob config) {
		return new ClockComponent(config);
	}

	public sealed class ClockComponent {

		public ClockComponent(Blob config) {

			// "clockAlt" is read without a default, and the clock logic's Construct checks it
			// against the tile's alt count.
			Main = (int)config.GetLong("clockAlt");

			// A hand alt stays null when its key is absent, and the painter then draws no such
			// hand.
			if (config.Contains("hoursHandAlt")) {
				HoursHand = (int)config.GetLong("hoursHandAlt");
			}
			if (config.Contains("minutesHandAlt")) {
				MinutesHand = (int)config.GetLong("minutesHandAlt");
			}

			TwelveHourTime = config.GetBool("twelveHourTime", true);

			if (config.Contains("handCentre")) {
				HandCentre = config.GetBlob("handCentre").GetVector3F();
			} else {
				HandCentre = Vector3F.Zero;
			}

			Tick = config.GetBool("tick", false);
			// An empty sound name means silence, because the painter skips empty names.
			TickSound = config.GetString("tickSound", "");
			MiddayChimeSound = config.GetString("middayChimeSound", "");
		}

		public int Main {
			get;
			private set;
		}

		public int? HoursHand {
			get;
			private set;
		}

		public int? MinutesHand {
			get;
			private set;
		}

		public bool TwelveHourTime {
			get;
			private set;
		}

		public Vector3F HandCentre {
			get;
			private set;
		}

		public bool Tick {
			get;
			private set;
		}

		public string TickSound {
			get;
			private set;
		}

		public string MiddayChimeSound {
			get;
			private set;
		}
	}
}
