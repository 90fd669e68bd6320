/*
 * Plain data for one docked item: the docking entity, its current effect, offset, rotation as
 * vector and matrix, the stack, and undocking restrictions.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.TileStates.Docks {
	public struct DockedItemEntry {
		public EntityId DockingEntity;
		public string DockCurrentEffect;
		public Vector3D DockOffset;
		public Vector3D DockRotation;
		public Matrix4F DockRotationMatrix;
		public ItemStack Stack;
		public bool NotUndockable;
		/// <summary>
		/// Pairs a cookie key with the value it must hold.
		/// </summary>
		public KeyValuePair<string, string> RequiresActionCookie;
	}
}
