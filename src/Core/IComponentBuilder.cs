using Plukit.Base;

namespace Dornenor.Core {
    /// <summary>
    /// Builds one kind of general component from its configuration blob. Builders are found by
    /// the Loader and registered under Kind() in GameContext.GeneralComponentBuilders; a
    /// configuration that holds a child blob named after the kind gets the built component.
    /// </summary>
    public interface IComponentBuilder {
        string Kind();
        object Instance(Blob config);
    }
}
