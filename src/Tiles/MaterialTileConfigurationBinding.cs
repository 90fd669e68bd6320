/*
 * Adds two string settings to the tile configuration binding, the voxel file path and the layout
 * configuration path. FromBlob and ToBlob run the base conversion first, then read or write these
 * under the keys "voxels" and "layout".
 */
using System.ComponentModel;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Tiles
{
	public sealed class MaterialTileConfigurationBinding : TileConfigurationBinding
	{

		[Description(".qb file containing the voxels of this flower")]
		[Category("Material")]
		[DefaultValue("dornenor/tile/[...].qb")]
		public string Voxels { get; set; }

		[Description("Configuration file specifying the voxel layout")]
		[Category("Material")]
		[DefaultValue("tilelayout.config")]
		public string Layout { get; set; }

		public override void FromBlob(Blob config)
		{
			base.FromBlob(config);

			Voxels = config.GetString("voxels");
			Layout = config.GetString("layout");
		}

		protected override void ToBlob(Blob result)
		{
			base.ToBlob(result);
			result.SetString("voxels", Voxels);
			result.SetString("layout", Layout);
		}
	}
}
