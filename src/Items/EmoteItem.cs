/*
 * Defines an item that stands for a single emote: a main-button click plays that emote on the
 * holding entity. Which emote is held is kept in the blob under the "emote" key; Restore looks it
 * up in the emote database and Store writes its code back, so the item round-trips through a blob.
 * The builder loads a shared config and one renderer in Load, and every item it builds returns
 * that renderer. Two emote items count as the same only when they hold the very same emote
 * configuration object.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items
{
    internal sealed class EmoteItem : Item
    {
        private EmoteConfiguration _emoteConfig;
        private readonly EmoteItemBuilder _builder;

        public EmoteItem(EmoteItemBuilder builder, string kind, EmoteItemConfig config, Blob blob) : base(kind)
        {
            this._builder = builder;
            // Passing a null configuration makes Restore resolve the emote from the blob, which is
            // needed here because _emoteConfig is still null on this first call.
            Restore(null, blob);
        }

        public override string GetItemCode()
        {
            return this._emoteConfig.Code;
        }

        public override string GetItemTranslation(LanguageDatabase lang)
        {
            return this._emoteConfig.GetTranslatedName(lang);
        }

        public override string GetItemDescription(LanguageDatabase lang)
        {
            return this._emoteConfig.GetTranslatedDescription(lang);
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            // Written after the base fields under the same key Restore and MatchesSpecification
            // read back.
            blob.SetString("emote", this._emoteConfig.Code);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                BaseEffects.Emote(entity, _emoteConfig);
            }
        }

        protected override void AssignFrom(Item item)
        {
            // Direct cast: the argument must be an EmoteItem, otherwise an InvalidCastException is
            // thrown.
            var other = (EmoteItem)item;
            Configuration = other.Configuration;
            this._emoteConfig = other._emoteConfig;
        }

        public override bool PlacementTilePreview(Client.AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer()
        {
            return this._builder.Renderer;
        }

        public static string KindCode()
        {
            return "dornenor.item.Emote";
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            var emoteCode = blob.GetString("emote");
            // The code comparison only runs when a configuration is supplied, so _emoteConfig must
            // already be set then. A reused spare holding the emote named in the blob keeps its
            // config and the given configuration; a different code, or a null configuration,
            // reloads the emote and builds a new configuration from it.
            if (configuration == null || this._emoteConfig.Code != emoteCode)
            {
                this._emoteConfig = GameContext.EmoteDatabase.Get(blob.GetString("emote"));
                configuration = new ItemConfiguration(this._emoteConfig);
            }
            base.Restore(configuration, blob);
        }

        public override bool Same(Item item)
        {
            var emoteItem = item as EmoteItem;
            // Compares references, not codes, so items match only if both hold the same
            // configuration object.
            return !(emoteItem == null) && ReferenceEquals(this._emoteConfig, emoteItem._emoteConfig);
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool MatchesSpecification(Blob blob)
        {
            // Base checks must pass first; after that the blob's emote code must equal this
            // item's.
            if (!base.MatchesSpecification(blob)) return false;
            var emote = blob.GetString("emote", "");
            return emote == this._emoteConfig.Code;
        }
    }

    internal sealed class EmoteItemBuilder : IItemBuilder, IDisposable
    {
        private EmoteItemConfig _config;

        public ItemRenderer Renderer { get; private set; }

        public void Load()
        {
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/Emote.config");
            _config = new EmoteItemConfig(blob);
            // The blob is only needed to build the config, so it is released straight after.
            Blob.Deallocate(ref blob);
            this.Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if (spare is EmoteItem)
            {
                ((EmoteItem)spare).Restore(config, blob);
                return spare;
            }
            // The builder passes itself so the item can reach the Renderer made in Load; before
            // Load runs that property is still null.
            return new EmoteItem(this, this.Kind(), this._config, blob);
        }

        public string Kind()
        {
            return "dornenor.item.Emote";
        }

        public void Dispose()
        {
        }
    }

    internal sealed class EmoteItemConfig
    {
        public string ActionSoundGroup;

        public EmoteItemConfig(Blob config)
        {
            ActionSoundGroup = config.GetString("actionSoundGroup");
        }
    }
}
