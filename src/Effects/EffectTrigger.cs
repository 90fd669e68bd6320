/*
 * Pairs an effect code with an optional data blob. Dispose deallocates that blob, and since the
 * struct is copied by value, every copy refers to the same blob.
 */
using Plukit.Base;

namespace Dornenor.Effects
{
    public struct EffectTrigger
    {
        public string Code;
        public Blob Data;

        public EffectTrigger(string code, Blob data)
        {
            this.Code = code;
            this.Data = data;
        }
        public EffectTrigger(string code)
        {
            this.Code = code;
            this.Data = null;
        }

        public void Dispose()
        {
            if(this.Data != null)
            {
                Blob.Deallocate(ref this.Data);
            }
        }
    }
}
