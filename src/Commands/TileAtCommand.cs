/*
 * Public command that reports the tile at a position: its code, position, rotation, alt value and
 * chunk key. The position is either the tile the caller is looking at or one parsed from the
 * arguments. For a filler cell of a compound tile, the report describes the core tile instead.
 */
using System.Text;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;

namespace Dornenor.Commands
{
	internal sealed class TileAtCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "tileAt";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.tileAt.description";
			}
		}

		public bool Public
		{
			get
			{
				return true;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			responseParams = new object[0];
			Vector3I position;
			// With no arguments the position comes from the caller's look target; if nothing is
			// looked at, notFound is returned.
			if (bits.Length == 1)
			{
				EntityId entityForPlayer = api.FindPlayerEntityId(connection.Credentials.Username);
				if (entityForPlayer.IsNull())
				{
					responseParams = new object[]{ connection.Credentials.Username };
					return "commands.noSuchPlayer";
				}
				Entity entity;
				if (!api.TryGetEntity(entityForPlayer, out entity))
				{
					return "commands.playerEntityNotFound";
				}
				Vector3I adjacent;
				if (!entity.Logic.ItemFacade.LookingAtTile(out position, out adjacent))
				{
					return "commands.tileAt.notFound";
				}
			}
			else
			{
				string searchTile = "";
				try
				{
					 // One argument is parsed as it stands. Otherwise words 1 to 3 are
					 // concatenated with no separator, so "tileAt 1, 2, 3" parses "1,2,3", and
					 // words past the third are dropped.
					 if (bits.Length == 2) {
						 searchTile = bits[1];
					 } else {
						 StringBuilder stringBuilder = new StringBuilder();
						 for (int i = 1; i < 4 && i < bits.Length; i++)
						 {
							 stringBuilder.Append(bits[i]);
						 }
						 searchTile = stringBuilder.ToString();
					 }
					position = Vector3I.Parse(searchTile);
				}
				catch
				{
					// Any failure while building or parsing the text replies failParse with the
					// text built so far.
					responseParams = new object[]{ searchTile };
					return "commands.tileAt.failParse";
				}
			}
			EntityUniverseFacade entityUniverseFacade = api.Facade();
			Tile tile;
			if (!entityUniverseFacade.ReadTile(position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
			{
				return "commands.tileAt.notFound";
			}
			// For a filler cell the tile is replaced by the compound's core tile. Position and
			// chunk key below still describe the cell that was asked about, and the reply key says
			// which case applied.
			bool compoundFiller = tile.Configuration.CompoundFiller;
			if (compoundFiller)
			{
				Vector3I coreLocation;
				entityUniverseFacade.FindReadCompoundTileCore(position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out coreLocation, out tile);
			}
			ChunkKey chunkKey = new ChunkKey(position);
			responseParams = new object[]{ tile.Configuration.Code, position.ToString(), (int)tile.Configuration.Rotation(tile.Variant()), (int)tile.Alt(), chunkKey.ToString() };
			return compoundFiller ? "commands.tileAt.success.true" : "commands.tileAt.success.false";
		}
	}
}
