namespace Nordatra.Ipat;

/// <summary>
/// IPAT ログイン情報 3 点 (加入者番号・暗証番号・P-ARS番号) の暗号化保存を提供するインターフェイス
/// (要件定義_設定画面と投票実行.md 9章、設計書 5.1〜5.2)。
///
/// <para>
/// 平文での保存は行わないこと。
/// </para>
/// </summary>
public interface IIpatCredentialStore
{
    /// <summary>認証情報を暗号化して保存する。既存の保存済み認証情報がある場合は上書きする。</summary>
    void Save(IpatCredentials credentials);

    /// <summary>
    /// 保存済み認証情報を復号して返す。未登録の場合は null (設計書 10.2 の認証情報未登録時
    /// のフォールバックに基づく)。
    /// </summary>
    IpatCredentials? Load();

    /// <summary>保存済み認証情報を削除する。未登録の場合は何もしない。</summary>
    void Delete();
}
