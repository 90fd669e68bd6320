/*
 * Reads an import item's settings from a configuration blob. The "icon" path supplies both a
 * drawable and collision boxes, each scaled by 0.5 so the two stay matched. For each registered
 * general component builder whose key appears in the blob, the nested blob is turned into a
 * component. Dispose releases the components and sets them to null, so a second call does nothing.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    public sealed class ImportItemConfig
    {
        public Components Components { get; private set; }

        public string ActionSoundGroup;
        public Drawable Icon;
        public CollisionBoxF[] CollisionBoxes { get; private set; }
        public string Code;

        public ImportItemConfig(Blob config)
        {
            Components = new Components();

            ActionSoundGroup = config.GetString("actionSoundGroup");
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f).CompressMatrix();
            CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            CollisionBoxF.Scale(CollisionBoxes, 0.5f);

            foreach (var pair in GameContext.GeneralComponentBuilders)
            {
                Blob nested;
                // Keys missing from the blob are skipped, so an item only carries the components
                // its config names.
                if (config.TryGetBlob(pair.Key, out nested))
                    Components.SetTypeless(pair.Value.Instance(nested));
            }

            Code = config.GetString("code");
        }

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
