/*
 * Holds one collection definition parsed from a blob. Its code and image attributes are both
 * required, and either one missing throws with the resource path. The resource path is kept so
 * duplicate-code errors can name the source file.
 */
using System;
using Plukit.Base;

namespace Dornenor.Gatherables
{
    public sealed class CollectionDefinition
    {
        public string Code { get; private set; }
        public string Resource { get; private set; }
        public string UiImage { get; private set; }

        public void Dispose()
        {
        }

        public CollectionDefinition(Blob blob, string resource)
        {
            // The check uses Contains, so a present but empty "code" value still passes.
            if(!blob.Contains("code"))
                throw new Exception("No code attribute found in Collection Definition: " + resource);
            this.Code = blob.GetString("code");

            if (!blob.Contains("image"))
                throw new Exception("No image attribute found in Collection Definition: " + resource);
            this.UiImage = blob.GetString("image");

            this.Resource = resource;
        }
    }
}
