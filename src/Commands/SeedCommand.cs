/*
 * Public command that replies with the world seed and the world size. The size is formatted with
 * invariant culture, so its text does not depend on the server locale.
 */
using System.Globalization;
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SeedCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "seed";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.seed.description";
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
			responseParams = new object[]{ api.Facade().GetWorldSeed(), api.Facade().GetWorldSize().ToString(CultureInfo.InvariantCulture) };
			return "commands.seed.success";
		}
	}
}
