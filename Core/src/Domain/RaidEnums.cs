/*
 * Enumerates RAID volume health states, including Unknown, and the kinds of RAID state provider.
 */
namespace Core.Domain;

public enum RaidVolumeState
{
    Normal,
    Degraded,
    Rebuilding,
    Failed,
    Unknown
}

public enum RaidProviderType
{
    IntelVroc,
    IntelRstNative,
    IntelRstEvents,
    DellPerc,
    HpeSmartArray,
    LsiMegaRaid,
    WindowsStorageSpaces
}
