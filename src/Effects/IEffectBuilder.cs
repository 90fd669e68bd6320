using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    /// <summary>
    /// Found by the Loader; the EffectDatabase loads each one, keys it by Kind and asks it for
    /// instances of the definitions that name it.
    /// </summary>
    public interface IEffectBuilder : IDisposable
    {
        void Load();
        string Kind();
        IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode);
    }
}
