/*
 * Reads despawn settings from a configuration blob. The builder pairs the kind name with a factory
 * that wraps each config blob in a new component.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior
{
	class ManagedDespawnComponentBuilder : IComponentBuilder
	{

		public object Instance(Blob config)
		{
			return new ManagedDespawnComponent(config);
		}

		public string Kind()
		{
			return "managedDespawn";
		}
	}

	public class ManagedDespawnComponent
	{
		public int DespawnAfterDays { get; private set; }
		
		public string DespawnGlobalRequired { get; private set; }
		public bool DespawnGlobalRequiredValue { get; private set; }


		public ManagedDespawnComponent(Blob config)
		{
			DespawnAfterDays = (int)config.GetLong("despawnAfterDays", 0);
			DespawnGlobalRequired = config.GetString("despawnGlobalRequired", "");
			// The required value is read only when a global name is given; otherwise it keeps its
			// default of false.
			if (!string.IsNullOrEmpty(DespawnGlobalRequired))
				DespawnGlobalRequiredValue = config.GetBool("despawnGlobalRequiredValue");
		}
	}
}
