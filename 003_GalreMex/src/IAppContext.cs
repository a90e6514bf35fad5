using System;

namespace GalreMex;

/// <summary>
/// 実行時解決されたアプリ構成値
/// </summary>
public interface IAppContext
{
    /// <summary>
    /// アプリケーションのDI ルート。
    /// </summary>
    System.IServiceProvider Services { get; }

    /// <summary>
    /// 設定ファイルのパス
    /// </summary>
    string SettingsFilePath { get; }

    /// <summary>
    /// ユーザー設定ファイルのパス
    /// </summary>
    string UserSettingsFilePath { get; }

    /// <summary>
    /// These three values are supplied at run time by the implementation.
    /// </summary>
    string Version { get; }
    string DisplayName { get; }
    string SoftwareName { get; }
}
