namespace Nordatra.WpfFoundation.Services;

/// <summary>アプリを再起動する契約（設定変更を反映するため）。</summary>
public interface IAppRestartService
{
    /// <summary>
    /// 新しいプロセスを起動し、現在のアプリを終了させる。新しいプロセスを起動できなければ false。
    /// </summary>
    bool Restart();
}
