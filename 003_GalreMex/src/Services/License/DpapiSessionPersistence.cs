/*
 * Persists the sign-in session to one file as JSON encrypted with Windows DPAPI under the current
 * user's scope, so only the same Windows user can decrypt it. SaveSession writes to a uniquely
 * named temp file and moves it over the target. LoadSession reverses those steps and removes files
 * it cannot decrypt, parse or use. DestroySession and the load failure paths share one delete
 * helper that never throws. A read that fails for I/O or access reasons leaves the file in place
 * and reaches the caller as SessionFileUnreadableException instead of null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License
{
    /// <summary>
    /// DPAPI（CurrentUser）ベースのセッション永続化実装
    /// </summary>
    public sealed class DpapiSessionPersistence : ISessionPersistence
    {
        private readonly string _filePath;
        /// <summary>
        /// Serializes the write-and-move in SaveSession for this instance only; loads and deletes
        /// do not take it.
        /// </summary>
        private readonly object _fileLock = new object();

        public DpapiSessionPersistence(string filePath)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        public void SaveSession(AuthSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(session);
            var bytes = Encoding.UTF8.GetBytes(json);
            // No extra entropy is passed, so the data is bound only to the current Windows user;
            // when another user calls Unprotect it fails, and LoadSession then deletes the file.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

            // A fresh GUID per call keeps concurrent saves from sharing a temp file, and a failed
            // write leaves the existing session file untouched until the overwrite move succeeds.
            var tempFilePath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
            lock (_fileLock)
            {
                try
                {
                    File.WriteAllBytes(tempFilePath, protectedBytes);
                    File.Move(tempFilePath, _filePath, true);
                }
                catch
                {
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch
                    {
                        // temp ファイルのクリーンアップ失敗は元の例外を優先する。
                    }

                    throw;
                }
            }
        }

        public AuthSession LoadSession()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;

                byte[] protectedBytes;
                try
                {
                    protectedBytes = File.ReadAllBytes(_filePath);
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    // The file vanished between the existence check and the read, which counts as
                    // no session.
                    return null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // MSIX dev deploy の swap window 等による一時的な読み込み失敗。
                    // ファイルは削除せず、呼び出し元にリトライの機会を残す。
                    Log.Warning(ex, "セッションファイルを一時的に読み込めませんでした: {FileName}", Path.GetFileName(_filePath));
                    // The outer catch filters this type out, so it reaches the caller rather than
                    // causing deletion.
                    throw new SessionFileUnreadableException(ex);
                }

                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(bytes);
                // A JSON literal null gives a null session, which skips the check below and is
                // returned as null without deleting the file.
                var session = JsonConvert.DeserializeObject<AuthSession>(json);

                // AccessToken が空のセッションファイル（異常終了時に残された 0 バイトファイルなど）は削除して null で返す
                if (session != null && string.IsNullOrEmpty(session.AccessToken))
                {
                    DeleteSilent("旧形式 / 空セッションファイルのため削除");
                    return null;
                }

                return session;
            }
            catch (Exception ex) when (!(ex is SessionFileUnreadableException))
            {
                Log.Warning(ex, "セッションファイルの読み込みに失敗しました: {FileName}", Path.GetFileName(_filePath));
                // 復号失敗・JSON 不正・ユーザー変更（DPAPI バインド不一致）などはファイルを削除
                DeleteSilent("セッションファイル復号失敗のため削除");
                return null;
            }
        }

        public void DestroySession()
        {
            DeleteSilent("セッション破棄によりセッションファイルを削除");
        }

        /// <summary>
        /// Logs the reason only when a file was actually removed; any failure is logged and
        /// swallowed, so no caller sees an exception from here.
        /// </summary>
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
            catch (Exception ex)
            {
                Log.Warning(ex, "セッションファイルの削除に失敗しました: {FileName}", Path.GetFileName(_filePath));
            }
        }
    }
}
