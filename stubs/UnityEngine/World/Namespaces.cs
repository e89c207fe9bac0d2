// Stand-in for the Unity engine: namespaces the game only names in `using` lines (the arena
// generator). A namespace exists only through a type, so each holds one internal marker.
namespace UnityEngine.Rendering { internal static class WorldNamespaceMarker { } }
namespace UnityEngine.Rendering.Universal { internal static class WorldNamespaceMarker { } }
namespace UnityEngine.UIElements { internal static class WorldNamespaceMarker { } }
namespace Unity.Collections { internal static class WorldNamespaceMarker { } }
