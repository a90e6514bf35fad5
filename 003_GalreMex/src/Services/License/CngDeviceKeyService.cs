/*
 * Keeps one ECDSA P-256 signing key per device ID in Windows CNG, named from a SHA-256 of the ID.
 * Each key is identified by the base64url SHA-256 of its SubjectPublicKeyInfo. GetOrCreate returns
 * an existing key's public half or creates a non-exportable key, trying the platform provider
 * first and falling back to software. GetExisting lists what exists in both providers, and Sign
 * searches both for the key whose ID matches. Every open goes through the injected openExisting
 * delegate, which returns null for a missing key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GalreMex.Services.License;

/// <summary>
/// Windows CNGにユーザーごとの署名専用ECDSA P-256鍵を作成・参照する。
/// 鍵はエクスポートできない設定で作成する。
/// Platform Cryptoが利用できない環境ではソフトウェア鍵へ退避する。
/// </summary>
public sealed class CngDeviceKeyService : IDeviceKeyService
{
    private const string KeyPrefix = "GalreMex.DeviceProof.v1.";
    private static readonly CngProvider PlatformProvider = CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    private readonly bool _preferPlatform;
    /// <summary>
    /// Returns null when no key of that name exists in the given provider.
    /// </summary>
    private readonly Func<string, CngProvider, CngKey?> _openExisting;

    /// <summary>
    /// The default constructor prefers the platform provider and opens real CNG keys.
    /// </summary>
    public CngDeviceKeyService()
        : this(true, OpenExisting)
    {
    }

    internal CngDeviceKeyService(bool preferPlatform)
        : this(preferPlatform, OpenExisting)
    {
    }

    internal CngDeviceKeyService(bool preferPlatform, Func<string, CngProvider, CngKey?> openExisting)
    {
        _preferPlatform = preferPlatform;
        _openExisting = openExisting ?? throw new ArgumentNullException(nameof(openExisting));
    }

    public DevicePublicKey GetOrCreate(string deviceId)
    {
        var name = GetKeyName(deviceId);
        // Passing false means a platform lookup failure does not stop creation. When both
        // providers hold a key, the platform one is first in the list and is returned.
        var existing = GetExisting(deviceId, throwOnPlatformFailureWithoutFallback: false);
        if (existing.Count > 0)
        {
            return existing[0];
        }

        // Disposing the handle leaves the persisted key in the store; only its public half is
        // returned.
        using var key = Create(name, out var storage);
        return GetPublicKey(key, storage);
    }

    /// <summary>
    /// 既存の端末鍵を作成せずに参照する。Platform KSPの参照に失敗し、
    /// Software鍵も見つからない場合は例外をスローする。
    /// </summary>
    public IReadOnlyList<DevicePublicKey> GetExisting(string deviceId)
        => GetExisting(deviceId, throwOnPlatformFailureWithoutFallback: true);

    private IReadOnlyList<DevicePublicKey> GetExisting(string deviceId, bool throwOnPlatformFailureWithoutFallback)
    {
        var name = GetKeyName(deviceId);
        // Capacity 2, one slot per provider.
        var keys = new List<DevicePublicKey>(2);
        Exception? platformFailure = null;

        try
        {
            // Only the platform lookup is guarded; an exception from the software lookup
            // propagates.
            using var platform = _openExisting(name, PlatformProvider);
            if (platform is not null)
            {
                keys.Add(GetPublicKey(platform, "platform"));
            }
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            platformFailure = ex;
        }

        using var software = _openExisting(name, SoftwareProvider);
        if (software is not null)
        {
            keys.Add(GetPublicKey(software, "software"));
        }

        // Throws only on the public path, when the platform failed and nothing was found. If the
        // platform throws but a software key exists, that single key is returned without an error.
        if (keys.Count == 0 && platformFailure is not null && throwOnPlatformFailureWithoutFallback)
        {
            throw new CryptographicException("Platform KSPを参照できませんでした。", platformFailure);
        }

        return keys;
    }

    /// <summary>
    /// 鍵 ID が一致する端末鍵で ECDSA P-256 / SHA-256 の署名（IEEE P1363 形式）を作る。
    /// </summary>
    public byte[] Sign(string deviceId, string keyId, byte[] data)
    {
        var name = GetKeyName(deviceId);
        // Platform is searched before software; a provider that fails to open is skipped.
        foreach (var provider in new[] { PlatformProvider, SoftwareProvider })
        {
            CngKey? key;
            try
            {
                key = _openExisting(name, provider);
            }
            catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
            {
                continue;
            }
            // Disposing a null key in a using statement is allowed, so the null check can sit
            // inside.
            using (key)
            {
                if (key is null)
                {
                    continue;
                }
                using var ecdsa = new ECDsaCng(key);
                // The ID is recomputed from the stored key and compared ordinally, so a key of the
                // right name but a different public key is skipped.
                if (Base64Url(SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo())) == keyId)
                {
                    // P1363 output for P-256 is r and s concatenated, 64 bytes, not DER.
                    return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                }
            }
        }
        // Reached when neither provider opens a key whose ID matches.
        throw new CryptographicException("指定された端末鍵が見つかりません。");
    }

    private static DevicePublicKey GetPublicKey(CngKey key, string storage)
    {
        using var ecdsa = new ECDsaCng(key);
        var spki = ecdsa.ExportSubjectPublicKeyInfo();
        // The ID is base64url without padding; the SPKI itself is standard base64 with padding
        // kept.
        return new DevicePublicKey(Base64Url(SHA256.HashData(spki)), Convert.ToBase64String(spki), storage);
    }

    private static CngKey? OpenExisting(string name, CngProvider provider) =>
        CngKey.Exists(name, provider, CngKeyOpenOptions.None)
            ? CngKey.Open(name, provider, CngKeyOpenOptions.None)
            : null;

    private CngKey Create(string name, out string storage)
    {
        if (!_preferPlatform)
        {
            storage = "software";
            return CreateWithProvider(name, SoftwareProvider);
        }

        try
        {
            // Set before the attempt and overwritten in the catch if the platform provider fails.
            storage = "platform";
            return CreateWithProvider(name, PlatformProvider);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            storage = "software";
            // If software creation also fails, that exception propagates.
            return CreateWithProvider(name, SoftwareProvider);
        }
    }

    /// <summary>
    /// ExportPolicy None keeps the private key inside the provider.
    /// </summary>
    private static CngKey CreateWithProvider(string name, CngProvider provider) =>
        CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            // 署名専用鍵とする。
            KeyUsage = CngKeyUsages.Signing
        });

    internal static string GetKeyName(string deviceId)
    {
        // Null, empty or whitespace IDs throw before any hashing.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // A 32-byte hash becomes 43 base64url characters, so every key name has the same length
        // whatever the device ID.
        return KeyPrefix + Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)));
    }

    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
