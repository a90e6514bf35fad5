using System;
using System.ComponentModel;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// データ提供元（JV-Link サーバー）がメンテナンス中かどうかをアプリ全体で共有する状態。
/// </summary>
/// <remarks>
/// どのスレッドから変更してもよい。通知は変更したスレッドで発生するため、UI へ反映する側がディスパッチする。
/// </remarks>
public sealed class MaintenanceState : INotifyPropertyChanged
{
    private readonly object _gate = new();
    private bool _isUnderMaintenance;

    /// <summary><see cref="IsUnderMaintenance"/> が変わったときに発生する。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>メンテナンス外からメンテナンス中に変わったときだけ発生する。</summary>
    public event EventHandler<MaintenanceStateChangedEventArgs>? MaintenanceEntered;

    /// <summary>メンテナンス中なら true。</summary>
    public bool IsUnderMaintenance
    {
        get
        {
            lock (_gate)
            {
                return _isUnderMaintenance;
            }
        }
    }

    /// <summary>
    /// メンテナンス中かどうかを設定する。値が変わったときだけ通知し、true を返す。
    /// </summary>
    public bool SetUnderMaintenance(bool isUnderMaintenance)
    {
        lock (_gate)
        {
            if (_isUnderMaintenance == isUnderMaintenance)
            {
                return false;
            }

            _isUnderMaintenance = isUnderMaintenance;
        }

        // Raised outside the lock so handlers may read the state or marshal to the UI thread freely.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnderMaintenance)));
        if (isUnderMaintenance)
        {
            MaintenanceEntered?.Invoke(this, new MaintenanceStateChangedEventArgs(isUnderMaintenance));
        }
        return true;
    }
}

/// <summary>メンテナンス状態の変化を伝える。</summary>
public sealed class MaintenanceStateChangedEventArgs : EventArgs
{
    /// <param name="isUnderMaintenance">変化後にメンテナンス中なら true。</param>
    public MaintenanceStateChangedEventArgs(bool isUnderMaintenance)
    {
        IsUnderMaintenance = isUnderMaintenance;
    }

    /// <summary>変化後にメンテナンス中なら true。</summary>
    public bool IsUnderMaintenance { get; }
}
