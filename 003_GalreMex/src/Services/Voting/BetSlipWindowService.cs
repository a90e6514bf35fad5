/*
 * Opens the bet slip window through a single-instance holder, passing it a creation delegate and a
 * callback that sets the shell window as owner. A view model is requested only when the holder
 * invokes that delegate. Any exception from creating, owning or showing the window is logged and
 * swallowed, so callers of Open never see it.
 */
using GalreMex.Views.Voting;
using GalreMex.ViewModels.Voting;
using Nordatra.WpfFoundation.Services;
using Serilog;
using System;

namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目ウィンドウを単一インスタンスとして表示する。
/// </summary>
public sealed class BetSlipWindowService
{
    private readonly Func<BetSlipViewModel> _viewModelProvider;
    private readonly IWindowFactory _windowFactory;
    /// <summary>
    /// The holder is created per service object, so the single-instance scope is this service
    /// instance.
    /// </summary>
    private readonly SingleInstanceWindow<BetSlipWindow> _window = new();

    /// <summary>
    /// <see cref="BetSlipWindowService"/> の新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="viewModelProvider">買い目画面のViewModelを返すプロバイダー。</param>
    /// <param name="windowFactory">ウィンドウ生成を担うファクトリー。</param>
    public BetSlipWindowService(Func<BetSlipViewModel> viewModelProvider, IWindowFactory windowFactory)
    {
        _viewModelProvider = viewModelProvider ?? throw new ArgumentNullException(nameof(viewModelProvider));
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
    }

    /// <summary>
    /// 買い目ウィンドウを表示する。
    /// </summary>
    public void Open()
    {
        try
        {
            // The view model provider runs inside the lambda, so a view model is built only when a
            // new window is actually created.
            _window.ShowOrActivate(
                () => _windowFactory.CreateBetSlipWindow(_viewModelProvider()),
                OwnerWindowResolver.SetShellOwner);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "買い目ウィンドウを開けませんでした");
        }
    }
}
