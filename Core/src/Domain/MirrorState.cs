/*
 * Enumerates seven mirror states, from Synchronized through NotMirrored.
 */
namespace Core.Domain;

public enum MirrorState
{
    Synchronized,
    Synchronizing,
    Suspended,
    Disconnected,
    PendingFailover,
    ConnectionFailed,
    NotMirrored
}
