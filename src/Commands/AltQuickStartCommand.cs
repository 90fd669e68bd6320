/*
 * Registers the same quick-start kit under the shorter command word "qs" with its own description
 * key; Execute is inherited unchanged.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class AltQuickStartCommand : QuickStartCommand
	{
		public override string Kind
		{
			get
			{
				return "qs";
			}
		}

		public override string Usage
		{
			get
			{

				return "commands.quickStart.altDescription";
			}
		}
	}
}
