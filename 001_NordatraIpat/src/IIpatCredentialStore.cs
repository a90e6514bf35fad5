namespace Nordatra.Ipat;

/// <summary>
/// IPAT ログイン情報 3 点 (加入者番号・暗証番号・P-ARS番号) の暗号化保存を提供するインターフェイス。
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
    /// 保存済み認証情報を復号して返す。未登録の場合は null。
    /// </summary>
    IpatCredentials? Load();

    /// <summary>保存済み認証情報を削除する。未登録の場合は何もしない。</summary>
    void Delete();
}
