/*
 * Maps a license status to whether writes are allowed, and only Licensed and Grace allow them.
 */
using Licensing.Models;

namespace Licensing.Access;

/// <summary>写操作闸门：仅已授权或宽限期内允许写入，其余为只读。</summary>
public static class WriteGuard
{
    public static bool IsWriteAllowed(LicenseStatusKind kind) => kind is LicenseStatusKind.Licensed or LicenseStatusKind.Grace;
}
