/*
 * Builds spawner components from configuration under the kind spawner. Each component reads its
 * settings once in the constructor and exposes them as read-only values. The only resource it owns
 * is a cloned villager blob, which Dispose frees.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    internal class SpawnerComponentBuilder : IComponentBuilder
    {
        public string Kind() {
            return "spawner";
        }

        public object Instance(Blob config) {
            return new SpawnerComponent(config);
        }
    }

    internal class SpawnerComponent : IDisposable
    {
        public bool SuppressRendering { get; private set; }

        public string SpawnParticles { get; private set; }

        public string SpawnEmote { get; private set; }

        public long SpawnDelay { get; private set; }

        public long DestroyDelay { get; private set; }

        public string AnimalCode { get; private set; }

        public string Treasure { get; private set; }
        public Blob Villager { get; private set; }

        public SpawnerComponent(Blob config) {
            // A missing suppressRendering means false, and a missing farmAnimalCode or treasure
            // becomes an empty string.
            SuppressRendering = config.GetBool("suppressRendering", false);
            SpawnParticles = config.GetString("spawnParticles");
            SpawnEmote = config.GetString("spawnEmote");
            SpawnDelay = config.GetLong("spawnDelay");
            DestroyDelay = config.GetLong("destroyDelay");
            AnimalCode = config.GetString("farmAnimalCode", "");
            Treasure = config.GetString("treasure", "");
            if (config.Contains("villager")) {
                // Cloned so that the component owns its own copy, apart from the config blob's
                // lifetime.
                Villager = config.GetBlob("villager").Clone();
            }
        }

        public void Dispose() {
            if (Villager != null) {
                var v = Villager;
                // Freed through a local because Deallocate takes a ref and a property cannot be
                // passed by ref. Setting the property to null afterwards makes a second Dispose do
                // nothing.
                Blob.Deallocate(ref v);
                Villager = null;
            }
        }
    }
}
