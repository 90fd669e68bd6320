/*
 * Reads the broom's sweep radius and push velocity from an item config blob once, when the "broom"
 * builder creates the component; both values are read-only to other code.
 */
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public class BroomComponent
    {
        public float SweepRadius { get; private set; }
        public double PushVelocity { get; private set; }

        public BroomComponent(Blob config)
        {
            // Defaults to 1.5 when "sweepRadius" is absent; the blob's double is cast down to
            // float.
            this.SweepRadius = (float)config.GetDouble("sweepRadius", 1.5f);
            this.PushVelocity = config.GetDouble("pushVelocity", 7.0);
        }
    }

    public sealed class BroomComponentBuilder : IComponentBuilder
    {
        public static string KindCode { get { return "broom"; }}

        public string Kind()
        {
            return KindCode;
        }

        public object Instance(Blob config)
        {
            return new BroomComponent(config);
        }
    }
}
