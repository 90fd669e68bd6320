/*
 * Holds throw settings. The "throwable" builder creates a ThrowableComponent that reads a throw
 * strength and whether a pet will fetch the item; each is exposed by a getter.
 */
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class ThrowableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "throwable";
        }

        public object Instance(Blob config)
        {
            return new ThrowableComponent(config);
        }
    }

    public sealed class ThrowableComponent
    {
        private readonly double _throwStrength;
        private readonly bool _petWillFetch;

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public ThrowableComponent(Blob config)
        {
            // Has no default, so "throwStrength" is expected in the blob.
            this._throwStrength = config.GetDouble("throwStrength");
            // Pets do not fetch the item unless the config sets "petWillFetch" to true.
            this._petWillFetch = config.GetBool("petWillFetch", false);
        }

        public double ThrowStrength()
        {
            return this._throwStrength;
        }

        public bool WillPetFetch()
        {
            return this._petWillFetch;
        }
    }
}
