/*
 * Turns JV-Link response codes into changes of the shared maintenance state. Code −504 marks
 * maintenance and any code of zero or more clears it. Other negative codes leave the state
 * unchanged.
 */
using System;
using Serilog;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// JV-Link の応答コードを <see cref="MaintenanceState"/> へ橋渡しする。
/// -504（サーバーメンテナンス中）でメンテナンス中にし、正常な応答でメンテナンス外へ戻す。
/// </summary>
public sealed class MaintenanceStateBridge
{
    /// <summary>JV-Link がサーバーメンテナンス中に返すコード。</summary>
    public const int MaintenanceErrorCode = -504;

    private readonly MaintenanceState _state;

    public MaintenanceStateBridge(MaintenanceState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    /// <summary>
    /// 応答コードを反映する。-504 ならメンテナンス中、0 以上（正常）なら解除。その他のエラーは状態を変えない。
    /// </summary>
    public void ReportResponseCode(int code)
    {
        if (code == MaintenanceErrorCode)
        {
            // SetUnderMaintenance returns true only on a real change, so repeated −504 codes log
            // just once.
            if (_state.SetUnderMaintenance(true))
            {
                Log.Warning("JV-Link サーバーがメンテナンス中です (ErrorCode={ErrorCode})", code);
            }
        }
        else if (code >= 0 && _state.SetUnderMaintenance(false))
        {
            // Reached only when maintenance actually ends. Other negative codes fail the first
            // condition and never touch the state.
            Log.Information("JV-Link サーバーのメンテナンスが終了しました");
        }
    }
}
