/*
 * Builds the visual and audio cues for consuming an item. The "consumable" builder passes the
 * config blob to ConsumableComponent, which parses a colour string and reads particle and sound
 * codes once.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public class ConsumableComponent
    {
        public Color Colour { get; private set; }
        public string Particles { get; private set; }
        public string Sound { get; private set; }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public ConsumableComponent(Blob config)
        {
            // The "colour" key has no default; ColorMath.ParseString turns its text into an XNA
            // Color.
            this.Colour = ColorMath.ParseString(config.GetString("colour"));
            // Particles and Sound fall back to empty strings when their keys are absent.
            this.Particles = config.GetString("particles", "");
            this.Sound = config.GetString("sound", "");
        }
    }

    public sealed class ConsumableComponentBuilder : IComponentBuilder
    {
        public static string KindCode { get { return "consumable"; }}

        public string Kind()
        {
            return KindCode;
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new ConsumableComponent(config);
        }
    }
}
