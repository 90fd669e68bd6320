/*
 * Declares a sealed TileConfigurationBinding subtype that adds no members.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Tiles {
	public sealed class CompoundTileConfigurationBinding : TileConfigurationBinding {
	}
}
