/*
 * Decides which faces to emit between tile 0 and three neighbours, tile 1 on the X axis, tile 2 on
 * Z and tile 4 on Y. The chosen tile's configuration writes each face through FetchFace. BuildFace
 * compares only openness. BuildSolidFace sorts both tiles of each pair into states by solidity,
 * compound membership and per-face solidity, and BuildSolidFaceAxis then picks faces from a fixed
 * table.
 */
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Tiles
{
	public static class FaceBuilder
	{
		public static void BuildFace(Tile cornerTile0, Tile cornerTile1, Tile cornerTile2, Tile cornerTile4, VertexDrawableBuilder builder, ref Matrix4F matrix, float? zbias, uint? emissive)
		{
			// A closed tile 0 draws its own negative-axis face toward each open neighbour. An open
			// tile 0 lets each closed neighbour draw its positive-axis face. A pair that is both
			// open or both closed gets no face.
			if (!cornerTile0.Configuration.Open)
			{
				if (cornerTile1.Configuration.Open)
				{
					cornerTile0.Configuration.FetchFace(builder, ref matrix, cornerTile0.Variant(), Axis.XNeg, zbias, emissive);
				}
				if (cornerTile2.Configuration.Open)
				{
					cornerTile0.Configuration.FetchFace(builder, ref matrix, cornerTile0.Variant(), Axis.ZNeg, zbias, emissive);
				}
				if (cornerTile4.Configuration.Open)
				{
					cornerTile0.Configuration.FetchFace(builder, ref matrix, cornerTile0.Variant(), Axis.YNeg, zbias, emissive);
				}
			}
			else
			{
				if (!cornerTile1.Configuration.Open)
				{
					cornerTile1.Configuration.FetchFace(builder, ref matrix, cornerTile1.Variant(), Axis.XPos, zbias, emissive);
				}
				if (!cornerTile2.Configuration.Open)
				{
					cornerTile2.Configuration.FetchFace(builder, ref matrix, cornerTile2.Variant(), Axis.ZPos, zbias, emissive);
				}
				if (!cornerTile4.Configuration.Open)
				{
					cornerTile4.Configuration.FetchFace(builder, ref matrix, cornerTile4.Variant(), Axis.YPos, zbias, emissive);
				}
			}
		}

		// ReSharper disable once InconsistentNaming
		public static void BuildSolidFace(Tile cornerTile0, Tile cornerTile1, Tile cornerTile2, Tile cornerTile4, VertexDrawableBuilder builder, ref Matrix4F matrix, float? zbias, uint? emissive)
		{
			// Each call passes the Neg axis in the positiveAxis slot and the Pos axis in the
			// negativeAxis slot.
			BuildSolidFaceAxis(cornerTile0, cornerTile1, Axis.XNeg, Axis.XPos, builder, ref matrix, zbias, emissive);
			BuildSolidFaceAxis(cornerTile0, cornerTile2, Axis.ZNeg, Axis.ZPos, builder, ref matrix, zbias, emissive);
			BuildSolidFaceAxis(cornerTile0, cornerTile4, Axis.YNeg, Axis.YPos, builder, ref matrix, zbias, emissive);
		}

		// ReSharper disable once InconsistentNaming
		public static void BuildSolidFaceAxis(Tile negativeTile, Tile positiveTile, Axis positiveAxis, Axis negativeAxis, VertexDrawableBuilder builder, ref Matrix4F matrix, float? zbias, uint? emissive)
		{
			// States in checking order: 4 solid, 2 compound component, 3 face solid on the given
			// axis, 2 any other non-open tile, 1 open. Solid wins over the compound flag, and both
			// win over the face check.
			var firstTileState =
				negativeTile.Configuration.Solid ? 4 :
				negativeTile.Configuration.CompoundComponent ? 2 :
				negativeTile.Configuration.CheckFaceSolid(negativeTile.Variant(), positiveAxis) ? 3 :
				!negativeTile.Configuration.Open ? 2 : 1;
			var secondTileState =
				positiveTile.Configuration.Solid ? 4 :
				positiveTile.Configuration.CompoundComponent ? 2 :
				positiveTile.Configuration.CheckFaceSolid(positiveTile.Variant(), negativeAxis) ? 3 :
				!positiveTile.Configuration.Open ? 2 : 1;

			// Equal states draw nothing, except two face-solid tiles (3,3), which each draw one
			// face (op 8). States 1 and 2 together draw nothing. A face-solid tile against 1 or 2
			// draws both of its faces (ops 6, 7). An open tile against a solid one lets the solid
			// one draw (ops 3, 4). For a solid tile against 2 or 3, the lower-state tile draws
			// (ops 2, 5). Example: a solid negative tile (4) and an open positive tile (1) reach
			// op 3, the negative tile's positiveAxis face.
			var op =
				firstTileState == secondTileState && firstTileState == 3 ? 8 :
				firstTileState == secondTileState ? 1 :
				(firstTileState == 1 || firstTileState == 2) && (secondTileState == 1 || secondTileState == 2) ? 1 :
				secondTileState == 3 && (firstTileState == 1 || firstTileState == 2) ? 7 :
				firstTileState == 3 && (secondTileState == 1 || secondTileState == 2) ? 6 :
				firstTileState == 1 ? 4 :
				secondTileState == 1 ? 3 :
				firstTileState > secondTileState ? 2 : 5;

			switch (op)
			{
				case 1:
					{
						break;
					}
				case 2:
					{
						positiveTile.Configuration.FetchFace(builder, ref matrix, positiveTile.Variant(), positiveAxis, zbias, emissive);
						break;
					}
				case 3:
					{
						negativeTile.Configuration.FetchFace(builder, ref matrix, negativeTile.Variant(), positiveAxis, zbias, emissive);
						break;
					}
				case 4:
					{
						positiveTile.Configuration.FetchFace(builder, ref matrix, positiveTile.Variant(), negativeAxis, zbias, emissive);
						break;
					}
				case 5:
					{
						negativeTile.Configuration.FetchFace(builder, ref matrix, negativeTile.Variant(), negativeAxis, zbias, emissive);
						break;
					}
				case 6:
					{
						negativeTile.Configuration.FetchFace(builder, ref matrix, negativeTile.Variant(), negativeAxis, zbias, emissive);
						negativeTile.Configuration.FetchFace(builder, ref matrix, negativeTile.Variant(), positiveAxis, zbias, emissive);
						break;
					}
				case 7:
					{
						positiveTile.Configuration.FetchFace(builder, ref matrix, positiveTile.Variant(), negativeAxis, zbias, emissive);
						positiveTile.Configuration.FetchFace(builder, ref matrix, positiveTile.Variant(), positiveAxis, zbias, emissive);
						break;
					}
				case 8:
					{
						positiveTile.Configuration.FetchFace(builder, ref matrix, positiveTile.Variant(), negativeAxis, zbias, emissive);
						negativeTile.Configuration.FetchFace(builder, ref matrix, negativeTile.Variant(), positiveAxis, zbias, emissive);
						break;
					}
			}
		}

	}
}
