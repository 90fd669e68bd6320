/*
 * Parses a tile's fireworksLauncher configuration into a component holding the fuse and countdown
 * offsets, an optional fuse effect, the interactCountdown flag and a list of firework entries.
 * Each entry keeps its own cloned item blob, which the component owns and frees in Dispose.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.TileStates
{
    internal sealed class FireworksLauncherComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "fireworksLauncher";
        }

        public object Instance(Blob config)
        {
            return new FireworksLauncherComponent(config);
        }

        public sealed class FireworksLauncherComponent : System.IDisposable
        {
            public List<FireworkConfig> Fireworks { get; private set; }
            public Vector3D FuseOffset { get; private set; }
            public Vector3D CountdownOffset { get; private set; }
            public string FuseEffect { get; private set; }
            public bool InteractCountdown { get; private set; }

            public FireworksLauncherComponent(Blob config)
            {
                FuseOffset = config.FetchBlob("fuseOffset").GetVector3D();
                CountdownOffset = config.FetchBlob("countdownOffset").GetVector3D();
                FuseEffect = config.GetString("fuseEffect", "");
                InteractCountdown = config.GetBool("interactCountdown", false);

                // Missing optional values fall back to 0, an empty string or a zero vector, and
                // the optional vectors are read only when their key is present.
                Fireworks = new List<FireworkConfig>();
                foreach (BlobEntry blobEntry in config.GetList("fireworks"))
                {
                    Blob xBlob = blobEntry.Blob();
                    // Item blobs are cloned so they outlive config. Quantity is raised to at least
                    // 1, so 0 or -2 become 1.
                    Fireworks.Add(new FireworkConfig
                    {
                        ItemBlob = xBlob.GetBlob("item").Clone(),
                        Quantity = System.Math.Max(1, (int) xBlob.GetLong("quantity", 1)),
                        CountdownSeconds = (float) xBlob.GetDouble("countdownSeconds", 0),
                        CountdownSecondsSpread = (float) xBlob.GetDouble("countdownSecondsSpread", 0),
                        LaunchVelocity = xBlob.Contains("launchVelocity") ? xBlob.GetBlob("launchVelocity").GetVector3D() : Vector3D.Zero,
                        LaunchVelocitySpread = xBlob.Contains("launchVelocitySpread") ? xBlob.GetBlob("launchVelocitySpread").GetVector3D() : Vector3D.Zero,
                        LaunchOffset = xBlob.Contains("launchOffset") ? xBlob.GetBlob("launchOffset").GetVector3D() : Vector3D.Zero,
                        LaunchEffect = xBlob.GetString("launchEffect", ""),
                        LaunchEffectOffset = xBlob.Contains("launchEffectOffset") ? xBlob.GetBlob("launchEffectOffset").GetVector3D() : Vector3D.Zero,
                        FlightSeconds = (float) xBlob.GetDouble("flightSeconds"),
                        FlightSecondsSpread = (float) xBlob.GetDouble("flightSecondsSpread", 0),
                    });
                }
            }

            public void Dispose()
            {
                // Frees every cloned item blob and empties the list, so entries taken earlier hold
                // freed item blobs afterwards.
                foreach (FireworkConfig fireworkConfig in Fireworks)
                {
                    Blob xBlob = fireworkConfig.ItemBlob;
                    Blob.Deallocate(ref xBlob);
                }
                Fireworks.Clear();
            }
        }

        /// <summary>
        /// Plain holder for one firework entry, filled by the component's constructor.
        /// </summary>
        public class FireworkConfig
        {
            public Blob ItemBlob { get; internal set; }
            public int Quantity { get; internal set; }
            public float CountdownSeconds { get; internal set; }
            public float CountdownSecondsSpread { get; internal set; }
            public Vector3D LaunchVelocity { get; internal set; }
            public Vector3D LaunchVelocitySpread { get; internal set; }
            public Vector3D LaunchOffset { get; internal set; }
            public string LaunchEffect { get; internal set; }
            public Vector3D LaunchEffectOffset { get; internal set; }
            public float FlightSeconds { get; internal set; }
            public float FlightSecondsSpread { get; internal set; }
        }
    }
}
