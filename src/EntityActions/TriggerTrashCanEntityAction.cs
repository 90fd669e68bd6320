/*
 * Empties a trash can when the acting entity's own logic is a trash can tile state. It registers
 * no states and finishes within Start.
 */
#region

using Dornenor.Logic;
using Dornenor.TileStates;
using String = System.String;

#endregion

namespace Dornenor.EntityActions
{
	internal sealed class TriggerTrashCanEntityAction : EntityActionDriver
	{
		public static String KindCode()
		{
			return "dornenor.entityAction.TriggerTrashCan";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var trashCanLogic = entity.Logic as TrashCanTileStateEntityLogic;

			if (trashCanLogic != null)
				trashCanLogic.TrashContents(entity, facade);

			// This runs even when the cast failed.
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
