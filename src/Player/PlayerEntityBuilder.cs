using Dornenor.Logic;

namespace Dornenor.Player
{
    /// <summary>
    /// Registers the logic and painter of the "player" entity kind, the kind Universe gives the entity it
    /// creates for each joining connection.
    /// </summary>
    internal sealed class PlayerEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind => KindCode;

        public static string KindCode => "player";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new PlayerEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new PlayerEntityPainter();
        }

        public void Load()
        {
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
