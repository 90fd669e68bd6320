using System;
using Plukit.Base;

namespace Dornenor.Voxel {
	public sealed class VoxelObject {
	}
}
