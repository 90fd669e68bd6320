/*
 * Registers the "sign" component kind and turns a tile's config blob into a SignComponent that
 * holds text layout limits and text placement.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Logic;
using Dornenor.Draw;
using Dornenor.EntityActions;

namespace Dornenor.TileStates.Sign {
	public class SignComponentBuilder : IComponentBuilder {

		public static string KindCode() {
			return "sign";
		}

	    public string Kind() {
	        return KindCode();
	    }

	    public object Instance(Blob config) {
	        return new SignComponent(config);
	    }

	}

	public class SignComponent {
		
		public int MaxLineLength { get; private set; }
		public int MaxLines { get; private set; }
		public Vector3D TextOffset { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }

	    /// <summary>
	    /// Missing keys fall back to defaults: one line of length one, a zero text offset, and a
	    /// 100 by 100 area. Long values are cast to int.
	    /// </summary>
	    public SignComponent(Blob config) {

			MaxLineLength = (int)config.GetLong("maxLineLength", 1);
			MaxLines = (int)config.GetLong("maxLines", 1);

			if(config.Contains("textOffset"))
				TextOffset = config.GetBlob("textOffset").GetVector3D();
			else
				TextOffset = new Vector3D(0, 0, 0);

			Width = (int)config.GetLong("width", 100);
			Height = (int)config.GetLong("height", 100);
		}
	}
}
