/*
 * Configured upgrade type; each name maps onto the OtaUpdateIndex of the same name.
 */
namespace JalraVel.Models;

public enum UpdateMode
{
    Hjcpkg,
    Type701,
    Hm06,
    FlashWrite,
    FlashDelete
}
