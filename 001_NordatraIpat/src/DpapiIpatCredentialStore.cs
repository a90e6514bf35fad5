/*
 * Stores IPAT credentials as JSON encrypted with Windows DPAPI in the current-user scope, so only
 * that Windows account can decrypt the file. Load treats content that cannot be decrypted or
 * parsed as unrecoverable and deletes it, but keeps the file on other read errors.
 */
using System.IO;
using Newtonsoft.Json;
using Serilog;

using System.Security.Cryptography;
using System.Text;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT認証情報を DPAPI (<see cref="DataProtectionScope.CurrentUser"/>) で暗号化し、 ファイルに保存するストア実装。
/// </summary>
public sealed class DpapiIpatCredentialStore : IIpatCredentialStore
{
    private readonly string _filePath;

    public DpapiIpatCredentialStore(string filePath)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public void Save(IpatCredentials credentials)
    {
        if (credentials == null) throw new ArgumentNullException(nameof(credentials));

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var json = JsonConvert.SerializeObject(credentials);
        // No extra entropy is supplied, so the user scope alone decides who can decrypt.
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser);

        // The temp-then-move write keeps the complete old file if writing fails partway.
        var tempPath = _filePath + ".tmp";
        File.WriteAllBytes(tempPath, protectedBytes);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// 認証情報を読み込む。未保存・復号失敗は <b>null</b> (復号失敗時はファイルを削除する)。
    /// それ以外の読取失敗 (一時の競合含む) も null を返すが、ファイルは削除しない。
    /// </summary>
    public IpatCredentials? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return null;

            var protectedBytes = File.ReadAllBytes(_filePath);
            var bytes = ProtectedData.Unprotect(
                protectedBytes,
                null,
                DataProtectionScope.CurrentUser);

            // A file that holds the JSON literal null also yields null here.
            return JsonConvert.DeserializeObject<IpatCredentials>(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex) when (ex is CryptographicException || ex is JsonException)
        {
            Log.Warning(ex, "IPAT認証情報ファイルの読み込みに失敗しました: {FileName}", Path.GetFileName(_filePath));
            DeleteSilent("IPAT認証情報ファイル復号失敗のため削除");
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "IPAT認証情報ファイルの読み込みに一時的に失敗しました (削除せず): {FileName}", Path.GetFileName(_filePath));
            return null;
        }
    }

    public void Delete()
    {
        // Unlike DeleteSilent, errors here propagate to the caller.
        File.Delete(_filePath);
        Log.Information("IPAT認証情報ファイルの削除: {FileName}", Path.GetFileName(_filePath));
    }

    private void DeleteSilent(string reason)
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
                Log.Information("{Reason}: {FileName}", reason, Path.GetFileName(_filePath));
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "IPAT認証情報ファイルの削除に失敗しました: {FileName}", Path.GetFileName(_filePath));
        }
    }
}
