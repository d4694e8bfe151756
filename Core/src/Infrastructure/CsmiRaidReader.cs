using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Core.Domain;
using Microsoft.Win32.SafeHandles;

namespace Core.Infrastructure;

/// <summary>
/// 经 Intel RST 驱动的 CSMI 接口（IOCTL_SCSI_MINIPORT，签名 "CSMIRAID"）直读 RAID 卷状态，免装工具。仅限 Windows。
/// </summary>
internal static class CsmiRaidReader
{
    private const uint IoctlScsiMiniport = 0x0004D008;
    private const uint CcGetRaidInfo = 10;
    private const uint CcGetRaidConfig = 11;
    private const int HeaderLength = 28;
    private const int BufferLength = 4096;

    public static IReadOnlyList<CsmiRaidVolume> ReadVolumes()
    {
        for (var port = 0; port < 16; port++)
        {
            using var handle = CreateFile($@"\\.\Scsi{port}:", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                continue;
            }

            var info = Call(handle, CcGetRaidInfo, 0);
            if (info is null)
            {
                continue;
            }

            var count = BitConverter.ToUInt32(info, HeaderLength);
            var volumes = new List<CsmiRaidVolume>();
            for (var index = 0u; index < count; index++)
            {
                var config = Call(handle, CcGetRaidConfig, index) ?? throw new Win32Exception(Marshal.GetLastWin32Error());
                var status = config[HeaderLength + 13];
                volumes.Add(new CsmiRaidVolume((int)index, status switch
                {
                    0 => RaidVolumeState.Normal,
                    1 => RaidVolumeState.Degraded,
                    2 or 5 => RaidVolumeState.Rebuilding,
                    3 or 4 or 6 => RaidVolumeState.Failed,
                    _ => RaidVolumeState.Unknown,
                }, config[HeaderLength + 15], status));
            }

            return volumes;
        }

        throw new InvalidOperationException("未找到支持 CSMI 的 Intel RST 控制器（需管理员权限与 RST 驱动）。");
    }

    /// <summary>发送一个 CSMI 控制码；驱动拒绝时返回 null。</summary>
    private static byte[]? Call(SafeFileHandle handle, uint controlCode, uint raidSetIndex)
    {
        var buffer = new byte[BufferLength];
        BitConverter.GetBytes((uint)HeaderLength).CopyTo(buffer, 0);
        Encoding.ASCII.GetBytes("CSMIRAID").CopyTo(buffer, 4);
        BitConverter.GetBytes(60u).CopyTo(buffer, 12);
        BitConverter.GetBytes(controlCode).CopyTo(buffer, 16);
        BitConverter.GetBytes((uint)(BufferLength - HeaderLength)).CopyTo(buffer, 24);
        BitConverter.GetBytes(raidSetIndex).CopyTo(buffer, HeaderLength);
        var ok = DeviceIoControl(handle, IoctlScsiMiniport, buffer, buffer.Length, buffer, buffer.Length, out _, IntPtr.Zero);
        return ok && BitConverter.ToUInt32(buffer, 20) == 0 ? buffer : null;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);
}
