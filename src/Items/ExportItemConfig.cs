/*
 * Reads the export tool's settings from a config blob. These are its code, general components,
 * action sound group, a half-scale icon with matching collision boxes, and the drawable used to
 * outline selected tiles.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    public sealed class ExportItemConfig
    {

        public Drawable SelectionRect;
        public string ActionSoundGroup;

        public Components Components { get; private set; }
        public Drawable Icon;
        public CollisionBoxF[] CollisionBoxes { get; private set; }
        public string Code;

        public ExportItemConfig(Blob config)
        {
            Code = config.GetString("code");
            Components = new Components();

            // Each registered general component builder whose key appears in the config adds one
            // component. Builders whose keys are absent are skipped.
            foreach (var kv in GameContext.GeneralComponentBuilders)
            {
                Blob component;
                if (config.TryGetBlob(kv.Key, out component)) Components.SetTypeless(kv.Value.Instance(component));
            }

            ActionSoundGroup = config.GetString("actionSoundGroup");
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f)
                .CompressMatrix();

            // Components must be filled before this line, because the selection drawable's
            // resource path comes from the selection box component.
            var selectionBoxComponent = Components.GetOrDefault<ItemComponents.SelectionBoxComponent>();
            SelectionRect =
                VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, selectionBoxComponent.SelectionBox)
                    .Scale(1.6f)
                    .Translate(new Vector3F(0.5f, 0.0f, 0.5f))
                    .CompressMatrix();
            
            // The collision boxes come from the same icon resource and are scaled in place by the
            // icon's 0.5 factor, so the two stay aligned.
            CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            CollisionBoxF.Scale(CollisionBoxes, 0.5f);
        }
        
        /// <summary>
        /// Components is set to null after it is disposed, so a second call does nothing.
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
