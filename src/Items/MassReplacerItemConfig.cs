/*
 * Reads a mass replacer item's settings from a config blob: its action sound group, a half-scale
 * icon with matching collision boxes, its general components and its code.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    public sealed class MassReplacerItemConfig
    {
        public string ActionSoundGroup;

        public Components Components { get; private set; }
        public Drawable Icon;
        public CollisionBoxF[] CollisionBoxes { get; private set; }
        public string Code;

        public MassReplacerItemConfig(Blob config)
        {
            // Components starts empty and is filled below from each registered general component
            // builder whose key exists in the config.
            Components = new Components();
            ActionSoundGroup = config.GetString("actionSoundGroup");
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f)
                .CompressMatrix();

            // The collision boxes are read from the icon resource and scaled in place by the
            // icon's 0.5 factor.
            CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            CollisionBoxF.Scale(CollisionBoxes, 0.5f);
            
            foreach (var kv in GameContext.GeneralComponentBuilders)
            {
                Blob component;
                if (config.TryGetBlob(kv.Key, out component)) Components.SetTypeless(kv.Value.Instance(component));
            }

            Code = config.GetString("code");
        }

        /// <summary>
        /// Disposes the components once; later calls find Components null and skip.
        /// </summary>
        public void Dispose()
        {
            if (Components != null)
            {
                Components.Dispose();
                Components = null;
            }
        }

    }
}
