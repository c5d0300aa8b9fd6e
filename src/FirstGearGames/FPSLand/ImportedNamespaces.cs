// Namespaces that the game's files import but that hold nothing else: one internal placeholder
// each, so the imports resolve.

namespace FirstGearGames.FPSLand.Players
{
    internal static class NamespacePlaceholder { }
}

namespace FirstGearGames.FPSLand.Game
{
    internal static class NamespacePlaceholder { }
}

namespace FirstGearGames.FPSLand.Managers.Controller
{
    internal static class NamespacePlaceholder { }
}

namespace FirstGearGames.FPSLand.CharacterControllers
{
    internal static class NamespacePlaceholder { }
}
