// Stands in for namespaces of the maker's libraries (Plukit, Lansatia; outside this repository)
// that files in src/ import but take no type from: each needs one type so that its "using"
// compiles. The types themselves are not used.
namespace Plukit.Base.Serialization { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
namespace Plukit.Base.NetSpeak { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
namespace Plukit.Formats.Flux { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
namespace Plukit.Components.Collection { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
namespace Plukit.Pathfinding.HiPA { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
namespace Lansatia.Jumpspace.Shells { /// <summary>Marks the namespace; not used.</summary>
	public static class NamespaceMarker { } }
