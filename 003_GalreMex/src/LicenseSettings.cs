namespace GalreMex;

/// <summary>
/// ライセンス・サインイン・アカウント各サーバーへの接続設定（appsettings.json の "License"）。
/// </summary>
public class LicenseSettings
{
    /// <summary>認証・ライセンス・アカウント API のベース URL。</summary>
    public string SupabaseUrl { get; set; } = string.Empty;

    /// <summary>API に付ける公開キー（apikey ヘッダー）。</summary>
    public string SupabasePublishableKey { get; set; } = string.Empty;

    /// <summary>Web サイト（サポート・マイページ）のベース URL。</summary>
    public string WebBaseUrl { get; set; } = string.Empty;

    /// <summary>OAuth クライアント ID。</summary>
    public string OAuthClientId { get; set; } = string.Empty;

    /// <summary>ブラウザ認証の待ち時間（秒）。</summary>
    public int AuthTimeoutSeconds { get; set; } = 300;

    /// <summary>セッションファイルの保存先。空なら %LOCALAPPDATA%\GalreMex\auth.dat。</summary>
    public string? SessionFilePath { get; set; }

    /// <summary>起動時に書き込まれるアプリのバージョン。</summary>
    public string AppVersion { get; set; } = string.Empty;
}
