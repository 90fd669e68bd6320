/*
 * Reads a watering can's settings from a component config blob. The builder answers to the
 * wateringCan kind and makes a WateringCanComponent from each blob it receives, and that
 * constructor copies the values, with defaults for some.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.Farming.WateringCan {
	[Obfuscation(Exclude = true)]
	public sealed class WateringCanComponentBuilder : IComponentBuilder {
		public string Kind() {
			return KindCode();
		}

		public static string KindCode() {
			return "wateringCan";
		}

		public object Instance(Blob config) {
			return new WateringCanComponent(config);
		}
	}

	public sealed class WateringCanComponent {
		public string Particles;
		public string Sound;
		public string EntityActionOverride;
		/// <summary>
		/// Read as a double and truncated, so 12.7 becomes 12; it is 100 when absent.
		/// </summary>
		public int Capacity;
		public string EmptyModel;
		/// <summary>
		/// 0.65 when absent.
		/// </summary>
		public float MinParticleScale;

		public WateringCanComponent(Blob config) {
			this.Particles = config.GetString("particles");
			this.Sound = config.GetString("sound");
			// Both this and EmptyModel default to an empty string when absent.
			this.EntityActionOverride = config.GetString("entityActionOverride", "");
			this.EmptyModel = config.GetString("emptyModel", "");
			this.Capacity = (int)config.GetDouble("capacity", 100);
			this.MinParticleScale = (float)config.GetDouble("minParticleScale", 0.65f);
		}
	}
}
