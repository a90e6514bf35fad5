/*
 * Derives a device ID as the lowercase hex SHA-256 of the Windows MachineGuid registry value plus
 * a fixed suffix, computed once per instance; the machine name serves as the device name.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GalreMex.Services.License;

/// <summary>DeviceIdProvider の実装</summary>
/// <remarks>
/// Device ID は Windows の MachineGuid（インストール時に OS が自動生成するレジストリ値、
/// HKLM\SOFTWARE\Microsoft\Cryptography）から派生させる。
/// アプリ側で生成・永続化する方式ではないため、アンインストール前後でも同じ値になる。
/// </remarks>
public class DeviceIdProvider : IDeviceIdProvider
{
    /// <summary>
    /// Lazy's default mode is thread-safe; the registry is read on the first call, and later calls
    /// return the cached ID.
    /// </summary>
    private readonly Lazy<string> _deviceId = new(ComputeDeviceId);

    public string GetDeviceId() => _deviceId.Value;

    public string GetDeviceName() => Environment.MachineName;

    /// <summary>MachineGuid を SHA256 で派生し 64 文字の小文字 hex を返す</summary>
    private static string ComputeDeviceId()
    {
        // Null if the key or value is missing, or if the value is not a string.
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null) as string;

        // MachineGuid が取得できない環境ではマシン名から派生させる
        var source = (string.IsNullOrWhiteSpace(machineGuid)
            ? "unknown:" + Environment.MachineName
            : machineGuid) + ":nordatra-ai-keiba";

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(source));

        var builder = new StringBuilder(64);
        foreach (var b in hash)
        {
            // 32 bytes times two hex digits gives the 64-character result.
            builder.Append(b.ToString("x2"));
        }
        return builder.ToString();
    }
}
