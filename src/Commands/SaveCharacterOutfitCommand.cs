/*
 * Writes the caller's full outfit, taken from the player's inventory, to a JSON file in the local
 * content directory. Execute builds the path from the first argument and rejects names that
 * resolve outside that directory. It stores the outfit under an "outfit" child, next to a code
 * made from the prefix and the file name, and writes it through AtomicFile.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SaveCharacterOutfitCommand : ICommandBuilder
	{
		private const string CodeBase = "dornenor.characterOutfit.";

		public string Kind
		{
			get
			{
				return "saveOutfit";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.saveOutfit.description";
			}
		}

		public bool Public
		{
			get
			{
				return false;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			// A missing name and a name that escapes the directory both reply with the saveDesign
			// needFileName key.
			if (bits.Length < 2)
			{
				responseParams = new object[0];
				return "commands.saveDesign.needFileName";
			}
			string fileName = bits[1];
			string path = GameContext.ContentLoader.LocalContentDirectory + fileName + ".characteroutfit";
			if (!IsInDirectory(GameContext.ContentLoader.LocalContentDirectory, path))
			{
				responseParams = new object[0];
				return "commands.saveDesign.needFileName";
			}
			Entity entity;
			if (!api.TryGetEntity(connection.ConnectionEntityId, out entity))
			{
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}
			PlayerEntityLogic playerEntity = entity.PlayerEntityLogic;
			if (playerEntity == null)
			{
				responseParams = new object[0];
				return "commands.notAPlayer";
			}
			Blob save = BlobAllocator.Blob(true);
			save.SetString("code", CodeBase + fileName);
			playerEntity.Inventory().GetOutfit().StoreFull(save.FetchBlob("outfit"));
			using (MemoryStream memoryStream = new MemoryStream())
			{
				save.SaveJsonStream(memoryStream);
				// Rewinds so the file write reads the JSON from its start, not from the end where
				// writing left the position.
				memoryStream.Seek(0L, SeekOrigin.Begin);
				AtomicFile.WriteStream(path, memoryStream);
			}
			responseParams = new object[]{ path };
			return "commands.saveOutfit.success";
		}

		private static bool IsInDirectory(string directory, string path)
		{
			// When directory ends in a separator, appending "_" makes GetDirectoryName return that
			// directory, e.g. "content/" gives "content". Adding one separator back stops a
			// sibling such as "content2" from passing the case-insensitive prefix test.
			string root = Path.GetDirectoryName(Path.GetFullPath(directory + "_"));
			if (root == null)
			{
				return false;
			}
			root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
