// Plain stand-in for the game's assemblies: namespaces that src/ names in a using but whose types
// it doesn't use. A namespace exists in an assembly only through a type, so each holds a marker.
namespace Mafi.Serialization { public static class NamespaceMarker { } }
namespace Mafi.Base.Prototypes.Machines { public static class NamespaceMarker { } }
namespace Mafi.Base.Prototypes.Logistics { public static class NamespaceMarker { } }
namespace Mafi.Core.Vehicles { public static class NamespaceMarker { } }
