/*
 * Edits the voxel-model part of an object tile's configuration as one comma-separated Voxels
 * string. FromBlob folds either the "variants" list or the single "voxels" entry into that string.
 * ToBlob splits it back, writing a "variants" list for two or more names and a plain "voxels"
 * string otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Tiles
{
	public sealed class ObjectTileConfigurationBinding : TileConfigurationBinding
	{
		[Description(".qb file containing the voxels of this object")]
		[Category("Object")]
		[DefaultValue("dornenor/plant/flowers/[...].qb")]
		public string Voxels { get; set; }

		public override void FromBlob(Blob config)
		{
			base.FromBlob(config);
			List<string> list = new List<string>();
			// "variants" wins when both keys exist; with neither, the list stays empty and
			// AltsCount becomes zero unless altsCount is given.
			if (config.Contains("variants"))
			{
				foreach (BlobEntry current in config.GetList("variants"))
				{
					list.Add(current.GetString());
				}
			}
			else if (config.Contains("voxels"))
			{
				list.Add(config.GetString("voxels"));
			}
			// An explicit altsCount is kept; otherwise there is one alternative per model, e.g.
			// three variants give AltsCount 3.
			if (!config.Contains("altsCount"))
			{
				this.AltsCount = list.Count;
			}
			this.Voxels = list.JoinStrings(",");
		}

		protected override void ToBlob(Blob result)
		{
			base.ToBlob(result);
			List<string> list = this.Voxels.Split(new char[]
			{
				','
			}).ToList<string>();
			// A single name is written back as "voxels"; e.g. "a.qb,b.qb" becomes a two-entry
			// variants list.
			if (list.Count > 1)
			{
				List<BlobEntry> variantList = result.FetchList("variants");
				foreach (string value in list)
				{
					BlobEntry item = BlobAllocator.ListEntry();
					item.SetString(value);
					variantList.Add(item);
				}
				return;
			}
			result.SetString("voxels", this.Voxels);
		}
	}
}
