// Stand-in for FishNet (networking): namespaces the game imports but takes nothing from.
namespace FishNet.Managing.Object
{
    internal static class NamespacePlaceholder { }
}

namespace FishNet.CodeGenerating
{
    internal static class NamespacePlaceholder { }
}

namespace FishNet.Utility.Performance
{
    internal static class NamespacePlaceholder { }
}
