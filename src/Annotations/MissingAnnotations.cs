// Annotations that Annotations.cs and its users name: PathReferenceAttribute (base of
// AspMvcViewAttribute and AspMvcPartialViewAttribute), NotNullAttribute and CanBeNullAttribute.
using System;

namespace Dornenor.Annotations
{
    /// <summary>
    /// Indicates that the value of the marked element could never be <c>null</c>. Like the other
    /// markers it carries no data and checks nothing at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class NotNullAttribute : Attribute { }

    /// <summary>
    /// Indicates that the value of the marked element could be <c>null</c> sometimes, so a
    /// reader checks it before use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class CanBeNullAttribute : Attribute { }

    /// <summary>
    /// Indicates that a parameter is a path to a file or a folder. Not sealed: the MVC view
    /// attributes derive from it and declare their own targets.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PathReferenceAttribute : Attribute { }
}
