/*
 * Writes the caller's character design to a JSON file in the local content directory. Execute
 * builds the path from the first argument and rejects names that resolve outside that directory.
 * It stores the design under a "design" child, next to a code made from the prefix and the file
 * name, and writes the serialized blob through AtomicFile.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SaveCharacterDesignCommand : ICommandBuilder
	{
		private const string CodeBase = "dornenor.characterDesign.";

		public string Kind
		{
			get
			{
				return "saveDesign";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.saveDesign.description";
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
			if (bits.Length < 2)
			{
				responseParams = new object[0];
				return "commands.saveDesign.needFileName";
			}
			string fileName = bits[1];
			// The name is appended unchanged, so "../x" yields a path that climbs out of the
			// directory; IsInDirectory catches that below.
			string path = GameContext.ContentLoader.LocalContentDirectory + fileName + ".characterdesign";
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
			playerEntity.CharacterDesign().Store(save.FetchBlob("design"));
			using (MemoryStream memoryStream = new MemoryStream())
			{
				save.SaveJsonStream(memoryStream);
				// Rewinds so the file write reads the JSON from its start, not from the end where
				// writing left the position.
				memoryStream.Seek(0L, SeekOrigin.Begin);
				AtomicFile.WriteStream(path, memoryStream);
			}
			responseParams = new object[]{ path };
			return "commands.saveDesign.success";
		}

		private static bool IsInDirectory(string directory, string path)
		{
			// When directory ends in a separator, appending "_" makes GetDirectoryName return the
			// directory itself, e.g. "content/" gives "content". One separator is then put back,
			// so the prefix test cannot match a sibling such as "content2". The comparison ignores
			// case.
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
