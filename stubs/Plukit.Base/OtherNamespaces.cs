// Stands in for small Plukit/Lansatia namespaces the game imports (outside library).
namespace Plukit.Base.Platform { public static class PlatformPlaceholder { } }
namespace Plukit.Base.Crypto { public static class CryptoPlaceholder { } }
namespace Plukit.Base.Serialization { public static class SerializationPlaceholder { } }
namespace Plukit.Base.NetSpeak { public static class NetSpeakPlaceholder { } }
namespace Plukit.Formats.Flux { public static class FluxPlaceholder { } }
namespace Plukit.Components.Collection { public static class CollectionPlaceholder { } }
namespace Plukit.Pathfinding.HiPA { public static class HiPAPlaceholder { } }
namespace Lansatia.Jumpspace.Shells { public static class ShellsPlaceholder { } }
namespace Lansatia.ReliableEndpoint { public static class ReliableEndpointPlaceholder { } }
