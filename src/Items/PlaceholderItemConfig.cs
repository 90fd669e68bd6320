/*
 * Reads the placeholder item's code, general components, half-scale icon and matching collision
 * boxes from its config blob.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    public sealed class PlaceholderItemConfig
    {

        public Components Components { get; private set; }
        public Drawable Icon;
        public CollisionBoxF[] CollisionBoxes { get; private set; }
        public string Code;

        public PlaceholderItemConfig(Blob config)
        {
            Code = config.GetString("code");
            Components = new Components();

            // Adds one component for each registered general builder whose key appears in the
            // config.
            foreach (var kv in GameContext.GeneralComponentBuilders)
            {
                Blob component;
                if (config.TryGetBlob(kv.Key, out component)) Components.SetTypeless(kv.Value.Instance(component));
            }

            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f).CompressMatrix();
            
            // The collision boxes come from the icon resource and are halved in place to match the
            // icon.
            CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            CollisionBoxF.Scale(CollisionBoxes, 0.5f);
            
        }

        /// <summary>
        /// After the first call Components is null, so repeated calls do nothing.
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
