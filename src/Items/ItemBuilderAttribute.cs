using System;

namespace Dornenor.Items
{
    /// <summary>
    /// Marks an item class with the builder that makes it and the item kind it is registered
    /// under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ItemBuilderAttribute : Attribute
    {
        public ItemBuilderAttribute(Type builderType, string kind)
        {
            BuilderType = builderType;
            Kind = kind;
        }

        public Type BuilderType { get; private set; }
        public string Kind { get; private set; }
    }
}
