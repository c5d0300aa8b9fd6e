/*
 * Byte-sized role flags, each a distinct bit so roles combine.
 */
namespace FirstGearGames.FPSLand.Network
{
    public enum NetworkRoles : byte
    {
        Unset = 0,
        Owner = 1 << 0, //1
        Client = 1 << 1, //2
        Server = 1 << 2, //4
    }
}
