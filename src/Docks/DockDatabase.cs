/*
 * Loads dock definitions from every .dock asset and checks them for consistency.
 * DockDatabase.Initialize parses each file on a worker into a DockConfiguration. That constructor
 * first builds its DockSiteConfiguration entries, then attaches each ValidDockable to the sites it
 * names (or to all sites), then loads process drawables and checks the inbox, craft result and
 * craft effect site names. Each site keeps its accepted and rejected categories so
 * FindValidDockableEntry can decide whether an item may dock there. DockDatabase owns the
 * configurations and releases their drawables through DockConfiguration.Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Plukit.Base;

using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Voxel;

namespace Dornenor.Docks
{
    /// <summary>
    /// One docking site of a dock, read from a single entry of the dock's sites list; its dockables
    /// are attached through AddValidDockable after construction.
    /// </summary>
    public class DockSiteConfiguration
    {
        /// <summary>
        /// Categories of every dockable attached through AddValidDockable, including the special
        /// names player and all.
        /// </summary>
        private readonly HashSet<string> _validCategories = new HashSet<string>();
        /// <summary>
        /// Union of the rejected categories of every attached dockable; a category here blocks an
        /// item even if another dockable on this site accepts it.
        /// </summary>
        private readonly HashSet<string> _invalidCategories = new HashSet<string>();

        /// <summary>
        /// effectSiteName is the dock's craft effect site, stacksOnAllSites forces AllowStacks on,
        /// and allowQuestItems is copied into AcceptQuestItems. ValidDockables starts empty;
        /// DockConfiguration fills it after every site has been built.
        /// </summary>
        public DockSiteConfiguration(Blob blob, string effectSiteName, bool stacksOnAllSites, bool allowQuestItems)
        {
            SiteName = blob.GetString("siteName");
            // True only for the site whose name equals the dock's effectSite value.
            IsCraftEffectSite = SiteName == effectSiteName;
            // The dock-wide flag wins: with allowStacksForAllSites set, a site's own allowStacks
            // of false has no effect.
            AllowStacks = stacksOnAllSites || blob.GetBool("allowStacks", false);
            Location = blob.GetBlob("location").GetVector3D();
            Rotation = blob.GetBlob("rotation").GetVector3D();

            // A zero vector stands for no override when the key is absent.
            DimensionOverride = blob.Contains("dimensionOverride") ? blob.GetBlob("dimensionOverride").GetVector3D() : Vector3D.Zero;

            Compact = blob.GetBool("compact", false);
            ValidDockables = new Dictionary<string, ValidDockable>();

            if (blob.Contains("selectableCondition"))
            {
                var selectableBlob = blob.FetchBlob("selectableCondition");

                // Only the action-cookie condition and an empty or missing condition are accepted;
                // any other string throws out of the constructor and stops this dock from loading.
                switch (selectableBlob.GetString("condition", ""))
                {
                    case "dornenor.selectableConditions.requiresActionCookie":
                        SelectableRequiresActionCookie = true;
                        break;
                    case "":
                        SelectableRequiresActionCookie = false;
                        break;
                    default:
                        throw new Exception();
                }

                // Name and value are read whatever the condition is, so a block with an empty
                // condition can still carry them.
                SelectableStateName = selectableBlob.GetString("name", "");
                SelectableStateValue = selectableBlob.GetString("value", "");
            }
            else
            {
                // Without a selectableCondition block the site needs no cookie, and the state
                // strings are empty rather than null.
                SelectableRequiresActionCookie = false;
                SelectableStateName = "";
                SelectableStateValue = "";
            }
            
            DisallowManualDocking = blob.GetBool("disallowManualDocking", false);

            InteractionTrigger = blob.GetString("interactActionTrigger", "");
            InteractionAsPlayer = blob.GetBool("interactAsPlayer", false);
            UndockEffect = blob.GetString("unDockEffect", "");

            // An absent colliderOffset means no shift (zero vector).
            if (blob.Contains("colliderOffset")) ColliderOffset = blob.GetBlob("colliderOffset").GetVector3D(); else ColliderOffset = Vector3D.Zero;

            PlaceSoundGroup = blob.GetString("placeSoundGroup", "");

            EffectTrigger = blob.GetString("effectTrigger", "");

            if (!String.IsNullOrEmpty(PlaceSoundGroup)) GameContext.SoundDatabase.GetSoundDefinition(PlaceSoundGroup);
            if (!String.IsNullOrEmpty(EffectTrigger)) GameContext.EffectDatabase.CheckEffect(EffectTrigger);

            IsSellSlot = blob.GetBool("isSellSlot", false);
            IsCraftSite = blob.GetBool("craftSite", false);
            IsStarbitsSite = blob.GetBool("sellForStarbits", false);
            AcceptQuestItems = allowQuestItems;
        }

        public string SiteName { get; private set; }
        public bool AllowStacks { get; private set; }

        public Vector3D Location { get; private set; }
        public Vector3D Rotation { get; private set; }
        public Vector3D DimensionOverride { get; private set; }
        public Vector3D ColliderOffset { get; private set; }

        public bool Compact { get; private set; }
        public Dictionary<string, ValidDockable> ValidDockables { get; private set; }
        public bool SelectableRequiresActionCookie { get; private set; }
        public string SelectableStateName { get; private set; }
        public string SelectableStateValue { get; private set; }
        public bool DisallowManualDocking { get; private set; }

        public string InteractionTrigger { get; private set; }
        public bool InteractionAsPlayer { get; private set; }

        public string UndockEffect { get; private set; }

        /// <summary>
        /// Set by AddValidDockable when a dockable of category player is attached; nothing resets
        /// it.
        /// </summary>
        public bool CanDockPlayer { get; private set; }
        /// <summary>
        /// Set when a dockable of category all is attached; FindValidDockableEntry then returns
        /// that entry for any item that is not rejected.
        /// </summary>
        public bool AllCategories { get; private set; }
    
        public bool IsSellSlot { get; private set; }

        public bool IsCraftSite { get; private set; }

        public bool IsCraftEffectSite { get; private set; }

        public string PlaceSoundGroup { get; private set; }
        public string EffectTrigger { get; private set; }

        public bool IsStarbitsSite { get; private set; }

        public bool AcceptQuestItems { get; private set; }
        
        /// <summary>
        /// Dictionary.Add throws if this site already has a dockable of the same category, so two
        /// validDockables entries with one category that both reach a site make the dock fail to
        /// load. Rejected categories are merged into one site-wide set.
        /// </summary>
        public void AddValidDockable(ValidDockable dockable)
        {
            ValidDockables.Add(dockable.Category, dockable);
            if (dockable.Category == "player")
            {
                CanDockPlayer = true;
            }
            else if (dockable.Category == "all")
            {
                AllCategories = true;
            }

            _validCategories.Add(dockable.Category);

            // RejectedCategories is null when the dockable has no rejectedCategories key.
            if (dockable.RejectedCategories == null)
            {
                return;
            }

            foreach (var category in dockable.RejectedCategories)
            {
                _invalidCategories.Add(category);
            }
        }

        public bool TryGetValidDockable(string name, out ValidDockable dockable)
        {
            return ValidDockables.TryGetValue(name, out dockable);
        }

        /// <summary>
        /// The null item never matches. Rejection is checked first, then the all entry, then the
        /// accepted categories. Example: a site with entries for ore and all, and with relic
        /// rejected, returns null for an item in relic and ore, and the all entry (not the ore
        /// entry) for an item in ore alone.
        /// </summary>
        public ValidDockable FindValidDockableEntry(Items.Item item)
        {
            if (item.Same(Items.Item.NullItem))
            {
                return null;
            }

            var categories = item.GetCategories();

            if (_invalidCategories.Overlaps(categories)) return null;

            if (AllCategories) return ValidDockables["all"];

            // When the item carries several accepted categories, the first one met in the set's
            // enumeration order decides the entry.
            foreach (var c in this._validCategories)
            {
                if (categories.Contains(c)) return ValidDockables[c];
            }

            return null;
        }
    }

    /// <summary>
    /// One entry of a dock's validDockables list: the category it accepts, its placement offset and
    /// rotation, its effects and sound, and the sites it applies to.
    /// </summary>
    public class ValidDockable
    {
        public ValidDockable(Blob blob)
        {
            Category = blob.GetString("category", "");
            var renderOverride = blob.GetString("renderOverride", "");
            // A non-empty renderOverride makes the whole dock fail to load instead of being
            // ignored.
            if (!String.IsNullOrEmpty(renderOverride)) throw new Exception("'renderOverride' no longer supported on dockable.");

            Offset = blob.GetBlob("offset").GetVector3D();
            Rotation = blob.GetBlob("rotation").GetVector3D();

            PlaceSoundGroup = blob.GetString("placeSoundGroup", "");
            EffectTrigger = blob.GetString("effectTrigger", "");
            Effect = blob.GetString("effect", "");

            NotUndockable = blob.GetBool("notUndockable", false);

            // An empty sites list makes DockConfiguration add this entry to every site of the
            // dock.
            Sites = (from s in blob.FetchList("sites") select s.GetString()).ToArray();

            // The file's blob is deallocated once DockConfiguration is built, so this keeps the
            // result of Clone rather than the sub-blob itself.
            if (blob.Contains("undockItem")) UndockItem = blob.GetBlob("undockItem").Clone(); else UndockItem = null;

            var requires = blob.FetchBlob("requiresActionCookie");
            RequiredActionCookie = requires.GetString("name", "");
            RequiredActionCookieValue = requires.GetString("value", "");

            Action = blob.GetString("action", "");

            // Left null when the key is absent; DockSiteConfiguration.AddValidDockable checks for
            // that.
            if (blob.Contains("rejectedCategories"))
            {
                RejectedCategories = blob.GetStringList("rejectedCategories");
            }

            if (!String.IsNullOrEmpty(PlaceSoundGroup)) GameContext.SoundDatabase.GetSoundDefinition(PlaceSoundGroup);
            if (!String.IsNullOrEmpty(EffectTrigger)) GameContext.EffectDatabase.CheckEffect(EffectTrigger);
            if (!String.IsNullOrEmpty(Effect)) GameContext.EffectDatabase.CheckEffect(Effect);
        }

        public string Category { get; private set; }

        public Vector3D Offset { get; private set; }
        public Vector3D Rotation { get; private set; }

        public string PlaceSoundGroup { get; private set; }
        public string EffectTrigger { get; private set; }
        public string Effect { get; private set; }

        public bool NotUndockable { get; private set; }

        public string[] Sites { get; private set; }

        public Blob UndockItem { get; private set; }

        public string RequiredActionCookie { get; private set; }
        public string RequiredActionCookieValue { get; private set; }

        public string Action { get; private set; }
        public string[] RejectedCategories { get; private set; }
    }

    /// <summary>
    /// A parsed .dock file: its sites keyed by name, its crafting settings, and the process
    /// drawables it owns until Dispose.
    /// </summary>
    public class DockConfiguration : IDisposable
    {
        public string Code { get; private set; }
        public string Resource { get; private set; }

        public string CraftingKeyword { get; private set; }
        public bool ShowCraftingKeyword { get; private set; }

        public bool ApproximateSites { get; private set; }

        public Vector3D NameTagOffset { get; private set; }

        public bool AllowStacksForAllSites { get; private set; }
        public Dictionary<string, DockSiteConfiguration> Sites { get; private set; }

        public string Inbox { get; private set; }
        public string CraftEffectSite { get; private set; }
        public string CraftResultSite { get; private set; }

        public string CraftAction { get; private set; }
        public bool IsCraftDock { get; private set; }
        public bool RemoveReagentsOnCraftStart { get; private set; }

        public bool SuppressInteractVerb { get; private set; }

        public bool ShowNameTags { get; private set; }

        /// <summary>
        /// Keyed by process name; filled in the constructor only when drawables are loaded, and
        /// emptied by Dispose.
        /// </summary>
        private readonly Dictionary<string, ProcessDrawable> _processDrawables = new Dictionary<string, ProcessDrawable>();

        public bool AcceptsQuestItems { get; private set; }

        /// <summary>
        /// Sites must be read before validDockables because dockables are attached to sites by
        /// name. The site-name checks and the site-count check run last, and any failure throws out
        /// of the constructor.
        /// </summary>
        public DockConfiguration(Blob config, string resource, bool revalidate, bool disposeDrawables)
        {
            Code = config.GetString("code");
            Resource = resource;
            CraftingKeyword = config.GetString("craftingKeyword", "");
            // showCraftingKeyword, removeReagentsOnCraftStart, suppressInteractVerb and
            // showNameTags default to true when missing; the other flags default to false.
            ShowCraftingKeyword = config.GetBool("showCraftingKeyword", true);

            ApproximateSites = config.GetBool("approximateSites", false);

            AllowStacksForAllSites = config.GetBool("allowStacksForAllSites", false);
            CraftResultSite = config.GetString("resultSite", "");
            CraftEffectSite = config.GetString("effectSite", "");
            CraftAction = config.GetString("craftAction", "");
            RemoveReagentsOnCraftStart = config.GetBool("removeReagentsOnCraftStart", true);

            SuppressInteractVerb = config.GetBool("suppressInteractVerb", true);
            ShowNameTags = config.GetBool("showNameTags", true);
            AcceptsQuestItems = config.GetBool("acceptsQuestItems", false);

            Sites = new Dictionary<string, DockSiteConfiguration>();

            if (config.Contains("nameTagOffset")) NameTagOffset = config.GetBlob("nameTagOffset").GetVector3D(); else NameTagOffset = Vector3D.Zero;

            foreach (var siteBlob in config.FetchList("sites"))
            {
                // The dock-level effect site, stacking flag and quest-item flag are passed to
                // every site so each can set its own derived properties.
                var site = new DockSiteConfiguration(siteBlob.Blob(), CraftEffectSite, AllowStacksForAllSites, AcceptsQuestItems);

                // A single site with craftSite set makes the whole dock a crafting dock.
                if (site.IsCraftSite) IsCraftDock = true;
                if (Sites.ContainsKey(site.SiteName)) throw new Exception("Dock has duplicate site with name: " + site.SiteName);

                Sites.Add(site.SiteName, site);
            }

            foreach (var dockableBlob in config.FetchList("validDockables"))
            {
                var dockable = new ValidDockable(dockableBlob.Blob());

                // Each named site must exist, or the dock fails to load. With no names listed, the
                // same ValidDockable instance is added to every site, so a dock with sites A and B
                // and one such dockable of category ore accepts ore at both.
                if (dockable.Sites.Length != 0)
                {
                    foreach (var site in dockable.Sites)
                    {
                        DockSiteConfiguration s;
                        if (Sites.TryGetValue(site, out s))
                        {
                            s.AddValidDockable(dockable);
                        }
                        else
                        {
                            throw new Exception(Code + " contains a ValidDockable that has the non-existent site: " + site);
                        }
                    }
                }
                else
                {
                    foreach(var site in Sites)
                    {
                        site.Value.AddValidDockable(dockable);
                    }
                }
            }

            // Process drawables are loaded unless disposeDrawables is true and revalidate is
            // false; for example, Initialize(false, true) leaves every dock without process
            // drawables, so TryGetProcessDrawable returns false.
            if (revalidate || !disposeDrawables)
            {
                var processBlob = config.FetchBlob("processDrawables");

                foreach (var processEntry in processBlob.KeyValueIteratable)
                {
                    var blob = processEntry.Value.Blob();
                    // Loaded synchronously, so the worker parsing this file waits for every model
                    // it lists.
                    var voxels = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("voxels"));
                    var offset = blob.GetBlob("offset").GetVector3D();

                    _processDrawables.Add(processEntry.Key, new ProcessDrawable(voxels, offset));
                }
            }

            // The inbox, result and effect site names are optional, but a non-empty name must
            // match a site read above.
            Inbox = config.GetString("inbox", "");
            if (!String.IsNullOrEmpty(Inbox))
            {
                if (!Sites.ContainsKey(Inbox))
                {
                    throw new Exception("Inbox site: " + Inbox + " does not exist.");
                }
            }

            if (!String.IsNullOrEmpty(CraftResultSite))
            {
                if (!Sites.ContainsKey(CraftResultSite))
                {
                    throw new Exception("Craft result site: " + CraftResultSite + " does not exist.");
                }
            }

            if (!String.IsNullOrEmpty(CraftEffectSite))
            {
                if (!Sites.ContainsKey(CraftEffectSite))
                {
                    throw new Exception("Craft effect site: " + CraftEffectSite + " does not exist.");
                }
            }

            // Any site with craftSite set requires resultSite; the loop throws at the first such
            // site.
            if (String.IsNullOrEmpty(CraftResultSite))
            {
                foreach (var site in Sites)
                {
                    if (!site.Value.IsCraftSite) continue;
                    throw new Exception("Crafting docks need a result site!");
                }
            }

            // The earlier checks can already have thrown for a dock with no sites, for example
            // when a dockable or the inbox names a site.
            if (Sites.Count == 0)
            {
                throw new Exception("Dock configuration doesn't specify any sites.");
            }
        }

        public bool TryGetProcessDrawable(string process, out ProcessDrawable drawable)
        {
            return _processDrawables.TryGetValue(process, out drawable);
        }

        /// <summary>
        /// Disposes every process drawable and empties the map; afterwards TryGetProcessDrawable
        /// finds nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var drawable in _processDrawables)
            {
                drawable.Value.Dispose();
            }
            _processDrawables.Clear();
        }

        /// <summary>
        /// Pairs a voxel drawable with the offset read from the dock file's processDrawables entry.
        /// </summary>
        public class ProcessDrawable : IDisposable
        {
            public ProcessDrawable(Drawable voxels, Vector3D offset)
            {
                Voxels = voxels;
                Offset = offset;
            }

            public Drawable Voxels { get; private set; }
            public Vector3D Offset { get; private set; }

            /// <summary>
            /// Voxels is null after this call.
            /// </summary>
            public void Dispose()
            {
                Voxels.Dispose();
                Voxels = null;
            }
        }
    }

    /// <summary>
    /// Holds every loaded dock configuration keyed by its code and disposes them in Dispose.
    /// </summary>
    public sealed class DockDatabase : IDisposable
    {
        private readonly Dictionary<string, DockConfiguration> _definitions = new Dictionary<string, DockConfiguration>();

        public void Dispose()
        {
            foreach (var definition in _definitions)
            {
                definition.Value.Dispose();
            }
            _definitions.Clear();
        }

        /// <summary>
        /// Throws ArgumentException for an unknown code instead of returning null.
        /// </summary>
        public DockConfiguration GetDockDefinition(string code)
        {
            DockConfiguration definition;
            if (_definitions.TryGetValue(code, out definition)) return definition;
            throw new ArgumentException("Unknown dock: " + code);
        }

        /// <summary>
        /// Returns the dictionary's live value view, so it reflects later Initialize calls.
        /// </summary>
        public IEnumerable<DockConfiguration> GetDockDefinitions()
        {
            return _definitions.Values;
        }

        /// <summary>
        /// Parses every .dock file as a separate task on GameContext.Worker, then collects the
        /// results in file order. Dock codes must be unique across files. A parse error is wrapped
        /// in ContentBuildException together with the file name.
        /// </summary>
        public void Initialize(bool revalidate, bool disposeDrawables)
        {
            _definitions.Clear();
            var files = GameContext.AssetBundleManager.FindByExtension(".dock");
            var futures = new List<Future<DockConfiguration>>();

            foreach (var file in files)
            {
                // A per-iteration copy for the lambda, which runs later on the worker.
                var fileCapture = file;

                var future = GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var definition = new DockConfiguration(blob, fileCapture, revalidate, disposeDrawables);
                        // The blob is released as soon as the configuration is built, so the
                        // configuration must not hold references into it; ValidDockable keeps a
                        // clone of undockItem.
                        Blob.Deallocate(ref blob);
                        return definition;
                    }
                    catch (Exception e)
                    {
                        throw new ContentBuildException("Exception while parsing dock file: ", fileCapture, e);
                    }
                });

                futures.Add(future);
            }

            foreach (var future in futures)
            {
                GameContext.Worker.PumpWhileWaiting(future);

                var definition = future.Result();

                // The message names the later file first and the file that was already stored
                // second.
                if (_definitions.ContainsKey(definition.Code)) throw new Exception("Duplicate code for dock: " + definition.Code + " files: " + definition.Resource + " and " + _definitions[definition.Code].Resource);
                _definitions.Add(definition.Code, definition);
            }
        }
    }
}
