/*
 * Builds painters that do nothing for the entity kind code it reports. Kind and the static
 * KindCode return the same string, Load has no setup to perform, and each Instance call returns a
 * new DummyEntityPainter. Every override in that painter, from rendering and updates to emotes and
 * disposal, has an empty body, so an entity using it gets no drawing or per-frame work from its
 * painter.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Logic {
    public sealed class DummyEntityPainterBuilder : IEntityPainterBuilder {
        public string Kind {
            get { return KindCode; }
        }

        public static string KindCode {
            get {
                return "dornenor.entity.DummyPainter";
            }
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through an IEntityPainterBuilder
        /// reference.
        /// </summary>
        EntityPainter IEntityPainterBuilder.Instance() {
            return new DummyEntityPainter();
        }

        public void Load() {
        }

        public sealed class DummyEntityPainter : EntityPainter {
            /// <summary>
            /// Nothing is allocated by this painter, so there is nothing to release.
            /// </summary>
            protected override void Dispose(bool disposing) {
            }

            public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin,
                Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            }

            public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            }

            public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
            }

            public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
            }

            public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
            }

            public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
            }
        }
    }
}
