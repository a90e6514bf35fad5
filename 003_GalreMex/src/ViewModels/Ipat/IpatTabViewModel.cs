/*
 * Backs an IPAT tab: it saves and deletes credentials, queries the balance, runs deposits, and
 * lists vote and deposit history, with a way to resume when a history file cannot be read.
 * RefreshGateState reloads installation, credentials, deposit history and vote history, then
 * notifies the computed gate properties. A deposit needs four things in turn: the entry gate
 * (feature gate, installation, saved credentials), a successful balance query in this process, and
 * no unverified attempt in the deposit history. RequestDeposit validates the amount and raises
 * DepositConfirmationRequested, after which the view calls ConfirmDepositAsync; that method
 * records an attempt before calling the service and completes the record afterwards. A generation
 * counter shared by the deposit and the balance query makes a query drop any result that began
 * before a deposit.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Converters;
using GalreMex.Services.License;
using GalreMex.Services.Voting;

namespace GalreMex.ViewModels.Ipat;

/// <summary>
/// IPAT タブ ViewModel。
///
/// 認証情報の保存・削除、入金・残高照会機能 (Pro 限定)、投票履歴・入金履歴の表示と、履歴障害からの再開を扱う。
/// 入金機能は有効化ゲート満了 + ipatgo 導入済み + ユーザー ID / 暗証番号保存済みのとき有効。
/// </summary>
public sealed partial class IpatTabViewModel : ObservableObject, System.IDisposable
{
    /// <summary>
    /// Shared settings that hold the cached balance and its generation, and that run history resume
    /// outside vote reservations. It is the only constructor argument checked for null.
    /// </summary>
    private readonly VotingSettings _settings;
    private readonly IIpatCredentialStore _credentialStore;
    /// <summary>
    /// Deposits need both this and _depositHistoryStore to be non-null (see
    /// IsDepositFeatureAvailable). ConfirmDepositAsync returns false when either is missing.
    /// </summary>
    private readonly IIpatDepositService? _depositService;
    private readonly DepositHistoryStore? _depositHistoryStore;
    /// <summary>
    /// With no voting service, QueryBalanceForDepositAsync returns at once.
    /// _hasQueriedBalanceForDeposit then can never become true, so deposits stay blocked.
    /// </summary>
    private readonly IIpatVotingService? _votingService;
    /// <summary>
    /// When null, VoteHistory stays empty and HasVoteHistoryGap is false.
    /// </summary>
    private readonly VoteHistoryStore? _voteHistoryStore;
    /// <summary>
    /// Maps the configured install path to an installation result. It is called once per
    /// RefreshGateState.
    /// </summary>
    private readonly System.Func<string, IpatGoInstallationResult> _installationDetector;
    /// <summary>
    /// Null means there is no plan gating: CanSemiAutoVoting is then read as true in the gate and
    /// in the log snapshot.
    /// </summary>
    private readonly IFeatureGateService? _featureGate;
    /// <summary>
    /// Used to move gate notifications raised on another thread onto the dispatcher. When null,
    /// notifications are raised on the calling thread.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// Told after every credential change, so other consumers of the voting gate re-evaluate.
    /// </summary>
    private readonly VotingGateSource? _votingGateSource;
    /// <summary>
    /// Incremented when each deposit starts. A balance query reads it before and after its call and
    /// drops its result if the value changed. Example: a query that read 3 and finishes after a
    /// deposit moved the value to 4 is neither cached nor shown.
    /// </summary>
    private int _balanceCacheGeneration;
    /// <summary>
    /// Set when a completed deposit record could not be written. HasUnverifiedDepositAttempt then
    /// stays true in this process even if the store reports none. It is cleared only after
    /// MarkAllVerified succeeds following a qualifying balance query, or by an acknowledged
    /// deposit-history resume.
    /// </summary>
    private bool _forceDepositVerificationRequired;
    /// <summary>
    /// True only after a balance query in this process returned Success with a LimitVoteAmount. It
    /// is changed only through SetDepositBalanceQuerySatisfied, so that CanRequestDeposit is
    /// re-notified.
    /// </summary>
    private bool _hasQueriedBalanceForDeposit;
    /// <summary>
    /// Reset at the start of each RefreshDepositState and set again if either history read there
    /// throws.
    /// </summary>
    private bool _isDepositHistoryUnavailable;

    /// <summary>
    /// Comes from the installation detector. Its change handler re-notifies every deposit gate
    /// property.
    /// </summary>
    [ObservableProperty]
    public partial bool IsInstalled { get; set; }

    /// <summary>
    /// True when the store's Load returned a non-null object. It also switches each *Display
    /// property between the stored value and the placeholder.
    /// </summary>
    [ObservableProperty]
    public partial bool HasSavedCredentials { get; set; }

    // 認証情報は 2 段表示で扱う (UX 決定): 未入力欄にはプレースホルダーで現在値を示し、
    // 編集済み欄だけが *Input プロパティに値を持つ。保存ボタンは編集済み欄のみを載せて保存する。

    /// <summary>未登録のときに表示する文言。実際のユーザー ID・暗証番号を載せず、伏せ字フィールドの仕様にも合わせる。</summary>
    private const string NotRegisteredPlaceholder = "未登録";

    /// <summary>
    /// Stored value loaded by RefreshCredentialState, or empty when nothing is stored. Typing in
    /// the form never writes it; only a reload does.
    /// </summary>
    [ObservableProperty]
    public partial string InetId { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string KanyushaNumber { get; set; } = string.Empty;

    /// <summary>暗証番号 (確認用名称) の保存値。確認画面には表示しないが、UI 上のパスワード入力欄への表示バインディングは許容される。</summary>
    [ObservableProperty]
    public partial string PArsNumber { get; set; } = string.Empty;

    /// <summary>
    /// SaveCredentials builds the credential object from all four *Input values as they stand. It
    /// clears all four only after a successful save, so after a validation or store failure the
    /// text remains for correction.
    /// </summary>
    [ObservableProperty]
    public partial string InetIdInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string KanyushaNumberInput { get; set; } = string.Empty;

    /// <summary>
    /// Has no stored counterpart property here. Once credentials exist, its display is always the
    /// fixed mask.
    /// </summary>
    [ObservableProperty]
    public partial string AnshoNumberInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PArsNumberInput { get; set; } = string.Empty;

    /// <summary>
    /// Outcome of the last save or delete. Validation errors come from the credential object
    /// itself.
    /// </summary>
    [ObservableProperty]
    public partial string? CredentialMessage { get; set; }

    // 入金 UI は、入力欄 / 実行ボタン / 残高照会ボタン / 現在残高 / 入金履歴を IPAT タブ内に常設表示する。
    // 入金実行は確認の承諾後に、入金履歴の先行記録を行ってから実行する。

    /// <summary>直近にログへ出した入金ゲート状態。<see cref="ObservableObject.OnPropertyChanged(PropertyChangedEventArgs)"/>で<see cref="CanRequestDeposit"/>の変更通知のたびに比較し、状態が変わったときだけログへ出す。</summary>
    private (bool FeatureAvailable, bool ProAllowed, bool Installed, bool CredentialsSaved, bool BalanceQueried, bool HasUnverifiedAttempt, bool DepositInProgress, bool BalanceQueryInProgress)? _lastDepositGateState;

    /// <summary>
    /// Raw text parsed by TryValidateDepositAmount. It is cleared only after the deposit service
    /// call has returned, whatever the resulting status.
    /// </summary>
    [ObservableProperty]
    public partial string? DepositAmountText { get; set; } = string.Empty;

    /// <summary>
    /// Set to null only when an amount passes validation.
    /// </summary>
    [ObservableProperty]
    public partial string? DepositValidationMessage { get; set; }

    /// <summary>余剰金残しなどで作成した入金指示後、表示用の経過時間に頼らず再度の残高照会を要求する。</summary>
    [ObservableProperty]
    public partial bool HasUnverifiedDepositAttempt { get; set; }

    /// <summary>
    /// Holds the service's message after a deposit, or an abort reason when the deposit stopped
    /// before the service was called.
    /// </summary>
    [ObservableProperty]
    public partial string? DepositResultMessage { get; set; }

    /// <summary>入金後の履歴更新失敗などを、入金成功表示とは分けて注意表示するため。</summary>
    [ObservableProperty]
    public partial string? DepositBalanceMessage { get; set; }

    /// <summary>残高照会で得られた最新の投票可能金額 (<see cref="IpatBalanceResult.LimitVoteAmount"/>)。</summary>
    [ObservableProperty]
    public partial IpatBalanceDisplay? BalanceInfo { get; set; }

    /// <summary>IPAT 入出金履歴表示の取得に失敗したとき表示する、ipat.jra.go.jp での手動確認促進文言。</summary>
    [ObservableProperty]
    public partial bool ShowDepositHistoryWarning { get; set; }

    /// <summary>
    /// Set for the whole of ConfirmDepositAsync after its pre-checks and reset in its finally
    /// block. While true it blocks balance queries, further deposits and both history resumes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDepositInProgress { get; set; }

    /// <summary>
    /// Set for the duration of QueryBalanceForDepositAsync. While true it disables deposits, amount
    /// input and history resume.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBalanceQueryInProgress { get; set; }

    /// <summary>投票履歴一覧で現在選択中の行。`SelectedVoteHistoryItem` を `VoteHistoryItemControl` の `DisplayItem` へバインドして詳細を表示する。空のとき (一覧が空・初期状態) は `null`。</summary>
    [ObservableProperty]
    public partial VoteHistoryDisplayItem? SelectedVoteHistoryItem { get; set; }

    /// <summary>
    /// Set when loading vote history throws. Reset at the start of each RefreshVoteHistory.
    /// </summary>
    private bool _isVoteHistoryUnavailable;

    /// <summary>
    /// The user's confirmation that data was lost. CanResumeVoteHistory requires it, and it is
    /// cleared after each resume or whenever the history becomes readable.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResumeVoteHistoryCommand))]
    public partial bool IsVoteHistoryResumeAcknowledged { get; set; }

    /// <summary>
    /// Same role for the deposit history; CanResumeDepositHistory reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResumeDepositHistoryCommand))]
    public partial bool IsDepositHistoryResumeAcknowledged { get; set; }

    [ObservableProperty]
    public partial string? VoteHistoryResumeMessage { get; set; }

    [ObservableProperty]
    public partial string? DepositHistoryResumeMessage { get; set; }

    /// <summary>
    /// Up to five newest deposit entries. The whole list is replaced on each refresh and notified
    /// by hand.
    /// </summary>
    public IReadOnlyList<DepositHistoryDisplayItem> RecentDeposits { get; private set; }
        = [];

    /// <summary>
    /// Every readable vote entry, newest first. Empty when the store is missing or cannot be read.
    /// </summary>
    public IReadOnlyList<VoteHistoryDisplayItem> VoteHistory { get; private set; }
        = [];

    /// <summary>
    /// RefreshVoteHistory picks one of three texts: no history yet, no readable history after an
    /// acknowledged loss, or a load failure.
    /// </summary>
    public string VoteHistoryEmptyMessage { get; private set; } = "投票履歴はまだありません。";

    public IpatTabViewModel(
        VotingSettings settings,
        IIpatCredentialStore credentialStore,
        IIpatDepositService? depositService = null,
        DepositHistoryStore? depositHistoryStore = null,
        IIpatVotingService? votingService = null,
        VoteHistoryStore? voteHistoryStore = null,
        System.Func<string, IpatGoInstallationResult>? installationDetector = null,
        VotingGateSource? votingGateSource = null,
        IFeatureGateService? featureGate = null,
        IDispatcher? dispatcher = null)
    {
        // A null credential store is accepted here. Reload treats it as no credentials, and the
        // save and delete commands report it.
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        _credentialStore = credentialStore;
        _depositService = depositService;
        _depositHistoryStore = depositHistoryStore;
        _votingService = votingService;
        _voteHistoryStore = voteHistoryStore;
        // With no detector injected, installation is detected with the fixed app name "GalreMex".
        _installationDetector = installationDetector
            ?? (path => IpatGoInstallation.Detect(path, "GalreMex"));
        _votingGateSource = votingGateSource;
        _featureGate = featureGate;
        _dispatcher = dispatcher;

        // Subscribed before the first refresh. Dispose removes this handler again.
        if (_featureGate is not null)
        {
            _featureGate.PropertyChanged += OnFeatureGatePropertyChanged;
        }

        // Loads all state once, so the gate properties are correct before any caller reads them.
        RefreshGateState();
    }

    private void OnFeatureGatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so it passes. A name outside
        // these six gate properties is ignored.
        if (!string.IsNullOrEmpty(e.PropertyName)
            && e.PropertyName is not (
                nameof(IFeatureGateService.CanSemiAutoVoting)
                or nameof(IFeatureGateService.IsDeviceNotRegistered)
                or nameof(IFeatureGateService.IsTrialDeviceBlocked)
                or nameof(IFeatureGateService.IsServerUnavailable)
                or nameof(IFeatureGateService.FallbackMessage)
                or nameof(IFeatureGateService.RaceAccess)))
        {
            return;
        }

        // A local function, so the same set of notifications can run directly or through the
        // dispatcher.
        void NotifyGateChanged()
        {
            OnPropertyChanged(nameof(IsDepositGateSatisfied));
            OnPropertyChanged(nameof(CanRequestDeposit));
            OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
            OnPropertyChanged(nameof(DepositUnavailableReason));
            OnPropertyChanged(nameof(DepositRequestUnavailableReason));
        }

        // Gate events may arrive off the dispatcher's thread. The notifications are then handed to
        // the dispatcher instead of being raised on the event's thread.
        if (_dispatcher is not null && !_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(NotifyGateChanged);
        }
        else
        {
            NotifyGateChanged();
        }
    }

    /// <summary>
    /// Only detaches the feature gate handler; the injected services are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_featureGate is not null)
        {
            _featureGate.PropertyChanged -= OnFeatureGatePropertyChanged;
        }
    }

    /// <summary>IPAT有効化ゲート・履歴ファイルは外部変更されうるため、画面表示のたびに状態を現実と合わせる。</summary>
    public void RefreshGateState()
    {
        // Installation and credentials update observable flags whose change handlers already
        // notify the gate, but only when a value actually changes. The explicit notifications at
        // the end cover a refresh in which the feature gate changed while neither flag did.
        RefreshInstallationState();
        RefreshCredentialState();
        RefreshDepositState();
        RefreshVoteHistory();
        OnPropertyChanged(nameof(IsDepositGateSatisfied));
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
        OnPropertyChanged(nameof(DepositUnavailableReason));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
    }

    private void RefreshInstallationState()
    {
        // Detection runs against the current path in settings each time. A changed path, or an
        // install made while the app runs, is picked up on the next refresh.
        var result = _installationDetector(_settings.IpatGoPath);
        IsInstalled = result.IsInstalled;
    }

    /// <summary>
    /// A fixed mask. The stored value of this field is never loaded into the view model.
    /// </summary>
    public string AnshoNumberMasked => "●●●●";

    /// <summary>Value converter cannot make a storage decision; the ViewModel exposes an explicit unregistered state.</summary>
    public string InetIdDisplay => HasSavedCredentials ? InetId : NotRegisteredPlaceholder;
    public string KanyushaNumberDisplay => HasSavedCredentials ? KanyushaNumber : NotRegisteredPlaceholder;
    /// <summary>
    /// Shows the fixed mask rather than any stored value once credentials exist.
    /// </summary>
    public string AnshoNumberDisplay => HasSavedCredentials ? AnshoNumberMasked : NotRegisteredPlaceholder;
    public string PArsNumberDisplay => HasSavedCredentials ? PArsNumber : NotRegisteredPlaceholder;

    private void RefreshCredentialState()
    {
        // A null store and a null Load result both mean no saved credentials. All stored fields
        // are then reset to empty.
        var credentials = _credentialStore?.Load();
        HasSavedCredentials = credentials is not null;
        InetId = credentials?.InetId ?? string.Empty;
        KanyushaNumber = credentials?.KanyushaNumber ?? string.Empty;
        PArsNumber = credentials?.PArsNumber ?? string.Empty;
    }

    [RelayCommand]
    private void SaveCredentials()
    {
        if (_credentialStore is null)
        {
            CredentialMessage = "認証情報ストアが利用できません。";
            return;
        }

        // The four inputs are taken as they stand. Whether empty fields are acceptable is decided
        // by GetValidationError.
        var credentials = new IpatCredentials
        {
            InetId = InetIdInput,
            KanyushaNumber = KanyushaNumberInput,
            AnshoNumber = AnshoNumberInput,
            PArsNumber = PArsNumberInput,
        };

        // Validation runs before the store is touched, so rejected input leaves the stored
        // credentials and the balance state unchanged.
        var validationError = credentials.GetValidationError();
        if (validationError is not null)
        {
            CredentialMessage = validationError;
            return;
        }

        try
        {
            _credentialStore.Save(credentials);
            // Runs only after Save returned, so a failed save keeps the current balance query
            // state.
            InvalidateBalanceAfterCredentialChange();
            RefreshCredentialState();
            // Inputs are cleared only on success, so the user can correct them after a failure.
            InetIdInput = string.Empty;
            KanyushaNumberInput = string.Empty;
            AnshoNumberInput = string.Empty;
            PArsNumberInput = string.Empty;
            CredentialMessage = "認証情報を保存しました。";
        }
        catch (System.Exception ex)
        {
            // Any exception from the invalidation or reload after Save also lands here. In that
            // case the store may already hold the new credentials even though a failure message is
            // shown.
            VotingLog.WarningWithoutDetails(ex, "IPAT認証情報の保存に失敗しました");
            CredentialMessage = "認証情報の保存に失敗しました。";
        }
    }

    [RelayCommand]
    private void DeleteCredentials()
    {
        if (_credentialStore is null)
        {
            CredentialMessage = "認証情報ストアが利用できません。";
            return;
        }

        try
        {
            _credentialStore.Delete();
            // Same order as saving: the delete must return before the balance is invalidated and
            // the state reloaded.
            InvalidateBalanceAfterCredentialChange();
            RefreshCredentialState();
            CredentialMessage = "認証情報を削除しました。";
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "IPAT認証情報の削除に失敗しました");
            CredentialMessage = "認証情報の削除に失敗しました。";
        }
    }

    /// <summary>認証情報の保存・削除は契約口座の変更でありうるため、別口座の残高で入金操作を通さないよう照会済み扱いを解除する。</summary>
    private void InvalidateBalanceAfterCredentialChange()
    {
        // Clears the shared cache in settings as well as the local display, so every reader of
        // that cache loses the old account's balance.
        _settings.ClearCachedBalance();
        BalanceInfo = null;
        DepositBalanceMessage = "認証情報が変更されたため、残高を再度照会してください。";
        // Goes through the setter so CanRequestDeposit and its reason text are re-notified.
        SetDepositBalanceQuerySatisfied(false);
        // Re-reads the deposit history so the reason and guidance texts match the current state.
        RefreshDepositState();
        // Other gate consumers learn of the credential change through the shared gate source.
        _votingGateSource?.NotifyChanged();
    }

    // ------------------------------------------------------------------
    // 入金機能入口ゲート
    // ------------------------------------------------------------------

    /// <summary>入金アプリケーションサービスが DI 解決できたか (起動時に DepositHistoryStore / IpatDepositService が解決された前提)。</summary>
    public bool IsDepositFeatureAvailable =>
        _depositService is not null && _depositHistoryStore is not null;

    /// <summary>入金機能入口ゲートを満たすか (入金機能を利用するための前提条件)。
    /// 入金実行ボタンは、このゲートに加えて「残高照会済みかつ入金履歴ファイルが正常であること」
    /// (<see cref="CanRequestDeposit"/>) の両方を満たした場合だけ有効になる。</summary>
    public bool IsDepositGateSatisfied =>
        (_featureGate?.CanSemiAutoVoting ?? true)   // プラン判定・状態判定は IFeatureGateService に一本化 (FeatureGate.md §4.1)
        && IsInstalled
        && HasSavedCredentials;

    /// <summary>入金機能が利用不可である理由を案内する文言。Pro 限定を先に案内する。ゲート充足時は `null`。</summary>
    public string? DepositUnavailableReason
    {
        get
        {
            // Uses '== false' so that a missing feature gate (null) falls through to the
            // installation check rather than to the plan texts.
            if (_featureGate?.CanSemiAutoVoting == false)
            {
                // 端末状態の文言は、入口ブロックと同じ判定順
                // (IsTrialDeviceBlocked → IsDeviceNotRegistered → IsServerUnavailable) を使用する。
                // サーバーに接続できないときは、端末状態の文言にネットワーク再試行文言を添える。
                if (_featureGate.IsTrialDeviceBlocked)
                {
                    return _featureGate.IsServerUnavailable
                        ? "このパソコンは過去に無料トライアルで使用されているため、トライアル期間中はPro 限定の機能をご利用いただけません。トライアル期間が終わり通常の有料期間に移行すると、このパソコンでもPro 限定の機能をご利用いただけます。心当たりがない場合はサポートへお問い合わせください。 最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。"
                        : "このパソコンは過去に無料トライアルで使用されているため、トライアル期間中はPro 限定の機能をご利用いただけません。トライアル期間が終わり通常の有料期間に移行すると、このパソコンでもPro 限定の機能をご利用いただけます。心当たりがない場合はサポートへお問い合わせください。";
                }
                if (_featureGate.IsDeviceNotRegistered)
                {
                    return _featureGate.IsServerUnavailable
                        ? "このパソコンがアカウントに登録されていないため、Pro 限定の機能をご利用いただけません。アカウント画面の「このパソコンを登録」から登録すると、すぐにご利用いただけます。登録できる台数には上限があります。上限に達している場合は、アカウント画面の「Webでデバイスを管理」から Web のデバイス管理ページを開き、使わなくなったデバイスの登録を解除してください（デバイスの登録には一定期間の上限があります。解除したパソコンを登録し直す場合も同じ上限の対象です）。 最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。"
                        : "このパソコンがアカウントに登録されていないため、Pro 限定の機能をご利用いただけません。アカウント画面の「このパソコンを登録」から登録すると、すぐにご利用いただけます。登録できる台数には上限があります。上限に達している場合は、アカウント画面の「Webでデバイスを管理」から Web のデバイス管理ページを開き、使わなくなったデバイスの登録を解除してください（デバイスの登録には一定期間の上限があります。解除したパソコンを登録し直す場合も同じ上限の対象です）。";
                }
                // Server unavailability alone returns the gate's FallbackMessage when it has
                // non-whitespace text; otherwise a default retry text is used.
                if (_featureGate.IsServerUnavailable)
                {
                    return string.IsNullOrWhiteSpace(_featureGate.FallbackMessage)
                        ? "最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。"
                        : _featureGate.FallbackMessage;
                }
                // Reached only when the device is neither trial-blocked, unregistered nor cut off
                // from the server. RaceAccess None gets the device-restriction text; anything else
                // gets the plain Pro-only text.
                if (_featureGate.RaceAccess == RaceAccessMode.None)
                {
                    return "このパソコンの利用が制限されているため、IPATへの入金を利用できません。アカウント画面で状態をご確認ください。";
                }
                return "IPATへの入金はProプラン限定です。";
            }
            // With the plan allowed (or no gate), the remaining entry conditions are installation
            // and saved credentials, reported together in one text.
            if (!IsInstalled || !HasSavedCredentials)
            {
                return "ipatgo の導入・認証情報の保存が必要です。";
            }
            // Null exactly when IsDepositGateSatisfied is true, because both read the same three
            // conditions.
            return null;
        }
    }

    /// <summary>入金金額の入力欄を操作できるか。入金・残高照会の実行中は入力させない。</summary>
    public bool IsDepositAmountInputEnabled =>
        IsDepositFeatureAvailable
        && IsDepositGateSatisfied
        && !IsDepositWorkflowInProgress;

    /// <summary>
    /// Every CanRequestDeposit notification from any of the many callers passes through here. The
    /// base call runs first, so listeners are updated before the state is logged.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(CanRequestDeposit))
        {
            LogDepositGateState();
        }
    }

    private void LogDepositGateState()
    {
        // A snapshot of every input to CanRequestDeposit. Tuples compare by value, so repeated
        // notifications with identical inputs log nothing.
        var state = (
            FeatureAvailable: IsDepositFeatureAvailable,
            ProAllowed: _featureGate?.CanSemiAutoVoting ?? true,
            Installed: IsInstalled,
            CredentialsSaved: HasSavedCredentials,
            BalanceQueried: _hasQueriedBalanceForDeposit,
            HasUnverifiedAttempt: HasUnverifiedDepositAttempt,
            DepositInProgress: IsDepositInProgress,
            BalanceQueryInProgress: IsBalanceQueryInProgress);

        // The field starts null, so the first call always logs.
        if (_lastDepositGateState == state)
        {
            return;
        }

        _lastDepositGateState = state;

        // The first failing condition in this order wins. Example: installed, credentials saved
        // and no query yet gives BalanceNotQueried; while a query is running,
        // BalanceQueryInProgress is reported ahead of that.
        var reasonCode = !state.FeatureAvailable ? "NotConfigured"
            : !state.ProAllowed ? "NotProPlan"
            : !state.Installed ? "IpatGoNotInstalled"
            : !state.CredentialsSaved ? "CredentialsMissing"
            : state.DepositInProgress ? "DepositInProgress"
            : state.BalanceQueryInProgress ? "BalanceQueryInProgress"
            : state.HasUnverifiedAttempt ? "UnverifiedAttempt"
            : !state.BalanceQueried ? "BalanceNotQueried"
            : "Available";

        // CanRequestDeposit is evaluated again here rather than taken from the snapshot.
        Serilog.Log.Information(
            "IPAT 入金ゲート (CanRequestDeposit={CanRequestDeposit}, ReasonCode={ReasonCode}, FeatureAvailable={FeatureAvailable}, ProAllowed={ProAllowed}, Installed={Installed}, CredentialsSaved={CredentialsSaved}, BalanceQueried={BalanceQueried}, HasUnverifiedAttempt={HasUnverifiedAttempt}, DepositInProgress={DepositInProgress}, BalanceQueryInProgress={BalanceQueryInProgress})",
            CanRequestDeposit,
            reasonCode,
            state.FeatureAvailable,
            state.ProAllowed,
            state.Installed,
            state.CredentialsSaved,
            state.BalanceQueried,
            state.HasUnverifiedAttempt,
            state.DepositInProgress,
            state.BalanceQueryInProgress);
    }

    /// <summary>
    /// 入金実行ボタンの入口ゲートを満たしており、
    /// かつ今回のプロセスで残高照会を 1 回以上実行して急発進防止の前提を確立済みであることを表す。
    /// ゲート充足だけでは前回入金結果が未確認で新しい入金が始まれる抜け道を残すため、
    /// 残高照会成功 (<see cref="IpatBalanceResult.Status"/> = Success かつ<see cref="IpatBalanceResult.LimitVoteAmount"/> を取得できた)
    /// を入金実行の前提として要求する。残高照会が失敗したときは明示的に falsey に戻す (<see cref="SetDepositBalanceQuerySatisfied"/>)。
    /// </summary>
    public bool CanRequestDeposit =>
        IsDepositFeatureAvailable
        && IsDepositGateSatisfied
        && _hasQueriedBalanceForDeposit
        && !HasUnverifiedDepositAttempt
        && !IsDepositInProgress
        && !IsBalanceQueryInProgress;

    public string? DepositRequestUnavailableReason
    {
        get
        {
            // Checks run in a fixed order and return the first failure's text, so a missing
            // service hides every later reason.
            if (!IsDepositFeatureAvailable)
            {
                return "入金機能を利用できません。";
            }

            // Uses DepositUnavailableReason for the entry gate, so both properties show the same
            // plan and installation texts.
            if (!IsDepositGateSatisfied)
            {
                return DepositUnavailableReason;
            }

            if (IsDepositInProgress)
            {
                return "入金処理を実行中です。完了するまでお待ちください。";
            }

            if (IsBalanceQueryInProgress)
            {
                return "残高照会を実行中です。完了するまでお待ちください。";
            }

            // An unreadable history also sets HasUnverifiedDepositAttempt. This check must
            // therefore come first, or the user would be told to query the balance instead of
            // being shown the resume instruction.
            if (_isDepositHistoryUnavailable)
            {
                return "入金履歴を読み込めません。以前の入金状況を確認し、この画面の「履歴を保全して再開」を選ぶと続けられます。詳しくはヘルプ「IPATページ」を参照してください。";
            }

            if (HasUnverifiedDepositAttempt)
            {
                return "前回の入金結果を確認するため、先に残高照会をしてください。";
            }

            if (!_hasQueriedBalanceForDeposit)
            {
                return "先に残高照会をしてください。";
            }

            // Given the checks above, null goes together with CanRequestDeposit being true.
            return null;
        }
    }

    public bool HasBalanceInfo => BalanceInfo is not null;

    /// <summary>入金・残高照会の実行中か (ビジー時にタブ・アプリ終了を抑止する判定元)。</summary>
    public bool IsDepositWorkflowInProgress => IsDepositInProgress || IsBalanceQueryInProgress;

    /// <summary>実行ボタン近傍に常設表示する処理中案内。</summary>
    public string DepositWorkflowInProgressMessage =>
        IsBalanceQueryInProgress
            ? "残高を照会しています。完了までお待ちください。"
            : "入金処理を実行中です。完了まで数十秒かかることがあります。アプリを閉じないでください。";

    /// <summary>実行がブロックされている理由と次の操作。</summary>
    public string? DepositNextStepGuidance
    {
        get
        {
            // No guidance during a running deposit or when nothing needs verifying. Otherwise the
            // text depends on whether the history itself is unreadable, because a balance query
            // alone cannot clear that state: RefreshDepositState sets the block again.
            if (IsDepositInProgress || !HasUnverifiedDepositAttempt)
            {
                return null;
            }
            return _isDepositHistoryUnavailable
                ? "残高照会だけでは読み込めない履歴を再開できません。この画面から、履歴を保全して再開する操作を選べます。"
                : "入金結果を確認するため残高を照会してください。残高照会が成功すると次の入金が可能になります。";
        }
    }

    /// <summary>入力検証の通過後に発生する入金実行要求。View (code-behind) が本文確認を表示し、承諾時は確定アクションを実行する。</summary>
    public event System.EventHandler<int>? DepositConfirmationRequested;

    /// <summary>
    /// 入力欄のテキストを整数として検証する (空文字・数値以外・小数・負数はすべて拒否、100円未満・100円単位ではない金額も拒否)。
    /// カンマ付き数値 (例：10,000) はカンマを除去して数値と解釈する。
    /// 検証に通過したときだけ<see cref="DepositConfirmationRequested"/>を発生させ、入金実行本体は<see cref="ConfirmDepositAsync"/>/<see cref="ConfirmDepositAndRefreshBalanceAsync"/>が担う。
    /// </summary>
    private bool TryValidateDepositAmount(out int amount)
    {
        // IntegerInputConverter.TryParse decides which text is an integer. Its result is compared
        // against int.MaxValue, so it is a type wider than int.
        if (!IntegerInputConverter.TryParse(DepositAmountText, out var parsed))
        {
            amount = 0;
            DepositValidationMessage = "入金金額を入力してください。";
            return false;
        }

        if (parsed > int.MaxValue)
        {
            amount = 0;
            DepositValidationMessage = "入金金額が大きすぎます。";
            return false;
        }

        // Checked before the cast, so negative values and small amounts such as 50 are rejected
        // here.
        if (parsed < 100)
        {
            amount = 0;
            DepositValidationMessage = "入金金額は100円以上を指定してください。";
            return false;
        }

        // The cast cannot overflow, because 100 <= parsed <= int.MaxValue at this point.
        amount = (int)parsed;

        // Example: 1,250 gives 1250 % 100 = 50 and is rejected, while 1,200 passes. On this
        // failure amount keeps the parsed value rather than 0.
        if (amount % 100 != 0)
        {
            DepositValidationMessage = "入金金額は100円単位で指定してください。";
            return false;
        }

        DepositValidationMessage = null;
        return true;
    }

    [RelayCommand]
    private void RequestDeposit()
    {
        // The gate is checked again here because this command has no CanExecute and can be invoked
        // while deposits are blocked.
        if (!CanRequestDeposit)
        {
            return;
        }

        if (!TryValidateDepositAmount(out var amount))
        {
            return;
        }

        // Only raises the event. The deposit happens when the view calls ConfirmDepositAsync with
        // this amount after the user accepts.
        DepositConfirmationRequested?.Invoke(this, amount);
    }

    /// <summary>入金確認本文を承諾した後の確定実行。先行記録 (WAL) → 実行 → 確定更新 → 入力欄クリア、の順を保つ。入金を実行したときは true を返す。</summary>
    internal async Task<bool> ConfirmDepositAsync(int amount)
    {
        // CanRequestDeposit is not checked again here. IsDepositInProgress refuses a second
        // deposit while one is running.
        if (_depositService is null || _depositHistoryStore is null || IsDepositInProgress)
        {
            return false;
        }

        var unverifiedAttemptAtStart = false;
        try
        {
            // The store is read again rather than relying on HasUnverifiedDepositAttempt, so an
            // attempt recorded after the last refresh still blocks this deposit.
            unverifiedAttemptAtStart = _depositHistoryStore.HasUnverifiedAttempt();
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "入金履歴の読み取りに失敗しました");
            DepositResultMessage = "入金履歴が確認できないため今回の入金を中止しました。IPATサイトで状況を確認し、この画面の「履歴を保全して再開」を選ぶと続けられます。";
            return false;
        }

        if (unverifiedAttemptAtStart)
        {
            DepositResultMessage = "前回の入金結果が未確認のため中止しました。残高照会で確認してから再度お試しください。";
            // Refreshes so the view shows the block found in the store.
            RefreshDepositState();
            return false;
        }

        // From here on, the balance-query prerequisite is dropped: any later deposit needs a new
        // successful query after this one.
        IsDepositInProgress = true;
        SetDepositBalanceQuerySatisfied(false);
        ShowDepositHistoryWarning = false;
        DepositResultMessage = null;
        try
        {
            string attemptId;
            try
            {
                // The attempt is written before the service is called. A crash or hang during the
                // deposit then leaves an unverified record that blocks the next deposit.
                attemptId = _depositHistoryStore.BeginAttempt(amount, System.DateTime.UtcNow);
                Serilog.Log.Information("未確認の入金試行を記録しました (AttemptId={AttemptId})", attemptId);
            }
            catch (System.Exception ex)
            {
                VotingLog.WarningWithoutDetails(ex, "入金履歴の先行記録に失敗しました");
                DepositResultMessage = "入金履歴を記録できないため、安全のため入金を中止しました。ディスクの空き容量・アクセス権を確認してください。履歴の復旧についてはヘルプ「IPATページ」の「履歴を確認できない場合」を参照してください。";
                // Returning here still runs the finally block, which resets the in-progress flag
                // and reloads the history.
                return false;
            }

            // The generation is bumped before the cache is cleared, so a balance query already in
            // flight sees a changed value and drops its result.
            System.Threading.Interlocked.Increment(ref _balanceCacheGeneration);
            _settings.ClearCachedBalance();

            // Disposed when this try block ends, so it spans both the service call and the history
            // completion.
            using var operationTrace = new IpatOperationTrace(new[] { attemptId });

            DepositResult result;
            try
            {
                // Awaited without ConfigureAwait(false), so the following steps resume on the
                // captured context.
                result = await _depositService.DepositAsync(amount);
            }
            catch (System.Exception ex)
            {
                // 実行中の予期しない例外、および正規化済み結果へ変換できない場合も不明扱いとして先行記録を残す。
                VotingLog.ExecutionExceptionWithoutDetails(ex, new[] { attemptId }, "入金実行中に予期しない例外が発生しました");
                // An exception becomes Unknown, not Failure. PreserveUnverifiedDepositBlock
                // therefore keeps the deposit blocked instead of skipping it as it does for
                // Failure.
                result = new DepositResult(
                    VoteResultStatus.Unknown,
                    "入金処理中に予期しないエラーが発生しました。入金が成立している可能性があるため、残高照会または IPATサイトで直接ご確認ください。",
                    exitCode: null);
            }

            bool historyUpdated = false;
            try
            {
                // A false return and an exception take the same path: the warning is shown and
                // PreserveUnverifiedDepositBlock keeps later deposits blocked unless the status
                // was Failure.
                historyUpdated = _depositHistoryStore.CompleteAttempt(attemptId, result);
                if (!historyUpdated)
                {
                    ShowDepositHistoryWarning = true;
                    PreserveUnverifiedDepositBlock(amount, result);
                }
            }
            catch (System.Exception ex)
            {
                VotingLog.WarningWithoutDetails(ex, "入金履歴の確定更新に失敗しました");
                ShowDepositHistoryWarning = true;
                PreserveUnverifiedDepositBlock(amount, result);
            }

            Serilog.Log.Information(
                "入金履歴の確定更新 (AttemptId={AttemptId}, Status={Status}, HistoryUpdateSucceeded={HistoryUpdateSucceeded})",
                attemptId,
                result.Status.ToString(),
                historyUpdated);

            // Reached for every service outcome, including Failure and Unknown. Returning true
            // means the service was called, not that the deposit succeeded.
            DepositResultMessage = result.Message;
            DepositAmountText = string.Empty;

            return true;
        }
        finally
        {
            IsDepositInProgress = false;
            // Reloads so that HasUnverifiedDepositAttempt reflects the completed or preserved
            // record and the forced flag.
            RefreshDepositState();
        }
    }

    /// <summary>余剰金残し編集画面の結果が入金の場合に使用し、入金を実行できたときは続けて残高照会する。</summary>
    public async Task ConfirmDepositAndRefreshBalanceAsync(int amount)
    {
        // Unlike ConfirmDepositAsync, this public entry checks the full CanRequestDeposit gate
        // first.
        if (!CanRequestDeposit)
        {
            return;
        }

        // The follow-up query runs for any service outcome, since true only means the service was
        // called. A successful query is what can clear the new unverified attempt.
        if (await ConfirmDepositAsync(amount))
        {
            await QueryBalanceForDepositAsync();
        }
    }

    [RelayCommand]
    private async Task QueryBalanceForDepositAsync()
    {
        // Calls made during a deposit or another query are dropped without a message. The query
        // started by ConfirmDepositAndRefreshBalanceAsync only begins after the deposit's finally
        // block has reset IsDepositInProgress.
        if (_votingService is null || IsDepositInProgress || IsBalanceQueryInProgress)
        {
            return;
        }

        IsBalanceQueryInProgress = true;
        try
        {
            // Two generations are captured before the call. The local one detects a deposit
            // started by this view model; the shared one goes back to TryCacheBalance, which can
            // refuse the result.
            var queryGeneration = System.Threading.Volatile.Read(ref _balanceCacheGeneration);
            var sharedCacheGeneration = _settings.CaptureBalanceCacheGeneration();
            IpatBalanceResult result;
            try
            {
                result = await _votingService.QueryBalanceAsync();
            }
            catch (System.Exception ex)
            {
                VotingLog.BalanceQueryExceptionWithoutDetails(ex, "IpatBalanceQuery");
                // An Indeterminate result is cached only if no deposit started meanwhile.
                // Otherwise ConfirmDepositAsync has already cleared the cache and it stays
                // cleared.
                if (queryGeneration == System.Threading.Volatile.Read(ref _balanceCacheGeneration))
                {
                    _settings.TryCacheBalance(
                        IpatBalanceResult.Indeterminate(),
                        sharedCacheGeneration);
                }

                DepositBalanceMessage = "残高照会に失敗しました。時間をおいて再度お試しください。";
                SetDepositBalanceQuerySatisfied(false);
                RefreshDepositState();
                return;
            }

            // A deposit started while this query ran, so the balance predates it and is dropped
            // without caching or display.
            if (queryGeneration != System.Threading.Volatile.Read(ref _balanceCacheGeneration))
            {
                DepositBalanceMessage = "入金開始前の残高照会結果は反映していません。入金完了後に再度照会してください。";
                SetDepositBalanceQuerySatisfied(false);
                RefreshDepositState();
                return;
            }

            // The cache write comes before the display update, so a refused write leaves
            // BalanceInfo unchanged as well.
            if (!_settings.TryCacheBalance(result, sharedCacheGeneration))
            {
                DepositBalanceMessage = "残高照会中に投票状態が変わったため、結果を反映していません。再度照会してください。";
                SetDepositBalanceQuerySatisfied(false);
                RefreshDepositState();
                return;
            }

            if (result.Status == VoteResultStatus.Success)
            {
                BalanceInfo = IpatBalanceDisplay.From(result);
                DepositBalanceMessage = null;
            }
            else
            {
                // Failed (残高異常を含む) / Indeterminate いずれも現在残高の表示を更新すべき値は得られていないため、
                // BalanceInfo は変更せず既存表示を維持し、結果メッセージのみ更新する。
                DepositBalanceMessage = result.Message;
            }

            // A Success without LimitVoteAmount still updates the display above but does not
            // unlock deposits.
            var querySatisfied = result.Status == VoteResultStatus.Success && result.LimitVoteAmount.HasValue;
            SetDepositBalanceQuerySatisfied(querySatisfied);

            // Captured before RefreshDepositState runs, so a cleared attempt can be logged
            // afterwards.
            var hadUnverifiedAttemptBefore = HasUnverifiedDepositAttempt;
            var unverifiedAttemptCleared = false;
            // MarkAllVerified is called only after a query that unlocks deposits, and only when an
            // attempt was unverified; a routine query leaves the history alone.
            if (querySatisfied && hadUnverifiedAttemptBefore && _depositHistoryStore is not null)
            {
                try
                {
                    _depositHistoryStore.MarkAllVerified();
                    // The forced flag is cleared only after MarkAllVerified returned. If it
                    // throws, the block stays in place.
                    _forceDepositVerificationRequired = false;
                    unverifiedAttemptCleared = true;
                }
                catch (System.Exception ex)
                {
                    // 照会自体は成功しているため、履歴確認の失敗でロックを解放したり、確認の成否を断定して他のメッセージを上書きしたりしない。
                    // 解除できなかった以上、実際の残高に反映済みかは確認できないため、ipat.jra.go.jp での手動確認を促す注意表示を出すに留める。
                    VotingLog.WarningWithoutDetails(ex, "残高照会後の入金履歴自動確認に失敗しました");
                    ShowDepositHistoryWarning = true;
                }
            }

            // If the history is unreadable, this sets the unverified flag again, so deposits stay
            // blocked despite the successful query.
            RefreshDepositState();
            if (unverifiedAttemptCleared)
            {
                Serilog.Log.Information(
                    "残高照会成功により未確認の入金試行を確認済みに更新しました (HasUnverifiedDepositAttempt={HasUnverifiedDepositAttempt})",
                    HasUnverifiedDepositAttempt);
            }
        }
        finally
        {
            IsBalanceQueryInProgress = false;
        }
    }

    private void RefreshDepositState()
    {
        // Without a store the deposit state is left as it is, and HasUnverifiedDepositAttempt
        // keeps its last value.
        if (_depositHistoryStore is null)
        {
            return;
        }

        // Cleared first, then set again by either failure below.
        _isDepositHistoryUnavailable = false;
        // ファイル自体が読めないときは未確認試行の有無を判定できないため、
        // 例外を捕捉して安全側 (ブロック) へ倒す。
        try
        {
            // While the forced flag is set, the || skips the store read entirely.
            HasUnverifiedDepositAttempt = _forceDepositVerificationRequired || _depositHistoryStore.HasUnverifiedAttempt();
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "入金履歴の読み取りに失敗しました (安全側でブロック扱いにします)");
            HasUnverifiedDepositAttempt = true;
            _isDepositHistoryUnavailable = true;
        }

        // 履歴ファイル読み取りの失敗で入金ゲート判定 (CanRequestDeposit/HasUnverifiedDepositAttempt) が
        // 初期化されない不整合を防ぐため、RecentDeposits も含めてゲートプロパティ通知の前に評価しておく。
        try
        {
            // Takes the five newest entries by DepositedAtUtc and converts their times to local
            // time for display.
            var recentDeposits = _depositHistoryStore.LoadAll()
                .OrderByDescending(e => e.DepositedAtUtc)
                .Take(5)
                .Select(e => new DepositHistoryDisplayItem(
                    e.DepositedAtUtc.ToLocalTime(),
                    e.Amount,
                    e.Status))
                .ToList();

            RecentDeposits = recentDeposits;
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "入金履歴の表示用読み込みに失敗しました");
            RecentDeposits = [];
            // A failure to load the display list is treated like an unreadable history and also
            // blocks deposits.
            HasUnverifiedDepositAttempt = true;
            _isDepositHistoryUnavailable = true;
        }

        // RecentDeposits is a plain property and the unavailable flag a plain field, so their
        // dependents are notified by hand.
        OnPropertyChanged(nameof(RecentDeposits));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
        OnPropertyChanged(nameof(DepositNextStepGuidance));
        NotifyDepositHistoryResumeChanged();
    }

    private void SetDepositBalanceQuerySatisfied(bool value)
    {
        // No notification is raised when the value is unchanged, so callers may pass false freely.
        if (_hasQueriedBalanceForDeposit == value)
        {
            return;
        }

        _hasQueriedBalanceForDeposit = value;
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
    }

    private void PreserveUnverifiedDepositBlock(int amount, DepositResult result)
    {
        // Only a Failure status skips the block; every other status keeps one.
        if (_depositHistoryStore is null || result.Status == VoteResultStatus.Failure)
        {
            return;
        }

        // 部分失敗記録の失敗でも、現在のプロセスでは再試行防止を残す。
        // 次回起動時にこの安全記録から通常の未確認試行として復元する。
        _forceDepositVerificationRequired = true;
        try
        {
            // Writes a new attempt record with the same amount and the current time, separate from
            // the one that could not be completed.
            var attemptId = _depositHistoryStore.BeginAttempt(amount, System.DateTime.UtcNow);
            Serilog.Log.Warning(
                "入金履歴の確定失敗後に二重入金防止の安全記録を再作成しました (AttemptId={AttemptId}, Status={Status})",
                attemptId,
                result.Status.ToString());
        }
        catch (System.Exception ex)
        {
            // WasReported only selects the log level: a warning if the exception was already
            // reported by the history-read diagnostics, an error otherwise. In both cases the
            // in-memory block set above remains.
            if (HistoryReadDiagnostics.WasReported(ex))
            {
                VotingLog.WarningWithoutDetails(
                    ex,
                    "二重入金防止の安全記録を再作成できませんでした。現在のプロセスでは未確認状態を維持します (Status={Status})",
                    result.Status.ToString());
            }
            else
            {
                VotingLog.ErrorWithoutDetails(
                    ex,
                    "二重入金防止の安全記録を再作成できませんでした。現在のプロセスでは未確認状態を維持します (Status={Status})",
                    result.Status.ToString());
            }
        }
    }

    // ------------------------------------------------------------------
    // 投票履歴
    // ------------------------------------------------------------------

    public bool HasVoteHistory => VoteHistory.Count > 0;

    private void RefreshVoteHistory()
    {
        // The empty-list text depends on whether a history loss was acknowledged earlier; a load
        // failure below overrides it.
        _isVoteHistoryUnavailable = false;
        VoteHistoryEmptyMessage = HasVoteHistoryGap
            ? "読み取れる投票履歴はありません。"
            : "投票履歴はまだありません。";

        if (_voteHistoryStore is null)
        {
            VoteHistory = [];
            NotifyVoteHistoryChanged();
            return;
        }

        try
        {
            // Every entry is shown, newest first, unlike the deposit list, which is limited to
            // five.
            VoteHistory = _voteHistoryStore.LoadAll()
                .OrderByDescending(e => e.VotedAtUtc)
                .Select(BuildVoteHistoryDisplayItem)
                .ToList();
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "投票履歴の表示用読み込みに失敗しました");
            VoteHistory = [];
            _isVoteHistoryUnavailable = true;
            VoteHistoryEmptyMessage = "投票履歴を読み込めません。以前の購入状況はIPATサイトで確認してください。確認後、この画面から履歴を保全して再開できます。";
        }

        NotifyVoteHistoryChanged();
    }

    private void NotifyVoteHistoryChanged()
    {
        // 一覧の再バインド後に古い行を指す選択が残らないよう、先に選択を解除する。
        SelectedVoteHistoryItem = null;
        OnPropertyChanged(nameof(VoteHistory));
        OnPropertyChanged(nameof(HasVoteHistory));
        OnPropertyChanged(nameof(VoteHistoryEmptyMessage));
        // The resume state is notified with the list, because a reload can change whether the
        // history is readable.
        NotifyVoteHistoryResumeChanged();
    }

    private static VoteHistoryDisplayItem BuildVoteHistoryDisplayItem(VoteHistoryEntry entry)
    {
        var tickets = entry.TicketSummaries
            .Select(IpatGoTicketFormatter.FormatTicketLine)
            .ToList();

        // Example: ticket lines A, B and C give the summary "A 他2件", and the detail text joins all
        // three lines with newlines. No tickets give an empty summary.
        var summary = tickets.Count == 0
            ? string.Empty
            : tickets.Count == 1
                ? tickets[0]
                : $"{tickets[0]} 他{tickets.Count - 1}件";

        return new VoteHistoryDisplayItem(
            entry.VotedAtUtc.ToLocalTime(),
            BuildRaceLabel(entry),
            summary,
            string.Join(System.Environment.NewLine, tickets),
            entry.TotalAmount,
            entry.Status);
    }

    /// <summary>"09月07日 福島 10R" を優先する。保存票組が読めないとき (履歴単独復旧・フォーマット差) だけレース番号表示へ落とす。</summary>
    private static string BuildRaceLabel(VoteHistoryEntry entry)
    {
        // Falls back to RaceId when there are no tickets or when the formatter returns null for
        // the first one.
        var firstTicket = entry.TicketSummaries.FirstOrDefault();
        return (firstTicket is null ? null : IpatGoTicketFormatter.FormatRaceLabel(firstTicket))
            ?? entry.RaceId;
    }

    // ------------------------------------------------------------------
    // 履歴障害の画面内再開
    // ------------------------------------------------------------------

    public bool IsVoteHistoryUnavailable => _isVoteHistoryUnavailable;

    public bool IsDepositHistoryUnavailable => _isDepositHistoryUnavailable;

    /// <summary>
    /// True once the store records an acknowledged loss. It changes the empty-list text and is
    /// re-notified with the resume state.
    /// </summary>
    public bool HasVoteHistoryGap =>
        _voteHistoryStore?.HasAcknowledgedHistoryLoss == true;

    public bool HasDepositHistoryGap =>
        _depositHistoryStore?.HasAcknowledgedHistoryLoss == true;

    /// <summary>
    /// Both resume commands need a read failure, the user's acknowledgement, and no running deposit
    /// or balance query.
    /// </summary>
    private bool CanResumeVoteHistory() =>
        IsVoteHistoryUnavailable
        && IsVoteHistoryResumeAcknowledged
        && !IsDepositWorkflowInProgress;

    private bool CanResumeDepositHistory() =>
        IsDepositHistoryUnavailable
        && IsDepositHistoryResumeAcknowledged
        && !IsDepositWorkflowInProgress;

    [RelayCommand(CanExecute = nameof(CanResumeVoteHistory))]
    private void ResumeVoteHistory()
    {
        // Checked again inside the command, so a stale CanExecute cannot run it.
        if (!CanResumeVoteHistory())
        {
            return;
        }

        ResumeHistory(vote: true);
    }

    [RelayCommand(CanExecute = nameof(CanResumeDepositHistory))]
    private void ResumeDepositHistory()
    {
        if (!CanResumeDepositHistory())
        {
            return;
        }

        ResumeHistory(vote: false);
    }

    private void ResumeHistory(bool vote)
    {
        // Written inside the callback, so it stays false if the callback does not run.
        var acknowledged = false;
        try
        {
            // A false return means the callback was not run, and the user is asked to retry after
            // voting ends.
            var ran = _settings.TryRunWithoutVoteReservations(() =>
            {
                // The null-forgiving access holds because the unavailable flag that enables this
                // command is set only after that store proved non-null.
                acknowledged = vote
                    ? _voteHistoryStore!.AcknowledgeHistoryLoss()
                    : _depositHistoryStore!.AcknowledgeHistoryLoss();
                // False means the store did not record a loss. The flow then only reloads and
                // reports that the history was re-read.
                if (acknowledged)
                {
                    // reapply に失敗してもキャッシュ無効化 (残高 fail-closed) は成立させる。
                    _settings.ClearCachedBalance();
                }
            });
            if (!ran)
            {
                SetHistoryResumeMessage(vote, "投票処理の完了後に、もう一度「履歴を保全して再開」を選んでください。");
                return;
            }
        }
        catch (System.Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "履歴を保全して再開できませんでした");
            SetHistoryResumeMessage(vote, "履歴を保全して再開できませんでした。ファイルの使用中・空き容量・アクセス権を確認して再度お試しください。");
            // Refreshes even on failure, so the flags reflect the file's current state.
            RefreshGateState();
            return;
        }

        if (vote)
        {
            IsVoteHistoryResumeAcknowledged = false;
        }
        else
        {
            IsDepositHistoryResumeAcknowledged = false;
            // 有効期限付きの成功結果だけを証拠にしない: 新たな残高照会成功まで入金を止める。
            if (acknowledged)
            {
                // Clearing the forced flag and the query flag together means deposits resume only
                // after a new successful balance query.
                _forceDepositVerificationRequired = false;
                SetDepositBalanceQuerySatisfied(false);
                ShowDepositHistoryWarning = false;
            }
        }

        // Re-reads both histories. If they now load, the resume-changed notifiers clear the
        // acknowledgement checkbox.
        RefreshGateState();

        // Set after the refresh, so the refresh cannot overwrite it.
        SetHistoryResumeMessage(
            vote,
            acknowledged
                ? "以前の履歴を保全して、記録を再開しました。欠落した履歴の成立状況を確認したものではありません。"
                : "履歴を読み直しました。読み取れる記録を使って通常の判定を行います。");
    }

    private void SetHistoryResumeMessage(bool vote, string message)
    {
        if (vote)
        {
            VoteHistoryResumeMessage = message;
        }
        else
        {
            DepositHistoryResumeMessage = message;
        }
    }

    private void NotifyVoteHistoryResumeChanged()
    {
        // Unchecks the acknowledgement once the history is readable again.
        if (!IsVoteHistoryUnavailable)
        {
            // 無効化された宣誓はいったん外し、再び無効になったあと有効になると自動でチェックされる事故を防ぐ。
            IsVoteHistoryResumeAcknowledged = false;
        }

        OnPropertyChanged(nameof(IsVoteHistoryUnavailable));
        OnPropertyChanged(nameof(HasVoteHistoryGap));
        // CanExecute reads a plain field, so the command must be told about the change explicitly.
        ResumeVoteHistoryCommand.NotifyCanExecuteChanged();
    }

    private void NotifyDepositHistoryResumeChanged()
    {
        // Same rule as for the vote history.
        if (!IsDepositHistoryUnavailable)
        {
            IsDepositHistoryResumeAcknowledged = false;
        }

        OnPropertyChanged(nameof(IsDepositHistoryUnavailable));
        OnPropertyChanged(nameof(HasDepositHistoryGap));
        ResumeDepositHistoryCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------
    // 依存プロパティの変更通知
    // ------------------------------------------------------------------

    partial void OnIsInstalledChanged(bool value)
    {
        // IsInstalled feeds IsDepositGateSatisfied and, through it, every dependent gate and
        // reason property.
        OnPropertyChanged(nameof(IsDepositGateSatisfied));
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
        OnPropertyChanged(nameof(DepositUnavailableReason));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
    }

    partial void OnHasSavedCredentialsChanged(bool value)
    {
        // Also re-notifies the four *Display properties, which switch to the placeholder when no
        // credentials are saved.
        OnPropertyChanged(nameof(IsDepositGateSatisfied));
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
        OnPropertyChanged(nameof(DepositUnavailableReason));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
        OnPropertyChanged(nameof(InetIdDisplay));
        OnPropertyChanged(nameof(KanyushaNumberDisplay));
        OnPropertyChanged(nameof(AnshoNumberDisplay));
        OnPropertyChanged(nameof(PArsNumberDisplay));
    }

    partial void OnInetIdChanged(string value)
    {
        OnPropertyChanged(nameof(InetIdDisplay));
    }

    partial void OnKanyushaNumberChanged(string value)
    {
        OnPropertyChanged(nameof(KanyushaNumberDisplay));
    }

    partial void OnPArsNumberChanged(string value)
    {
        OnPropertyChanged(nameof(PArsNumberDisplay));
    }

    partial void OnHasUnverifiedDepositAttemptChanged(bool value)
    {
        // Re-notifies every property that reads the unverified flag.
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(DepositNextStepGuidance));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
    }

    partial void OnBalanceInfoChanged(IpatBalanceDisplay? value)
    {
        OnPropertyChanged(nameof(HasBalanceInfo));
    }

    partial void OnIsDepositInProgressChanged(bool value)
    {
        // Both resume commands depend on IsDepositWorkflowInProgress, so their CanExecute is
        // refreshed whenever either in-progress flag changes.
        ResumeVoteHistoryCommand.NotifyCanExecuteChanged();
        ResumeDepositHistoryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
        OnPropertyChanged(nameof(DepositNextStepGuidance));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
        OnPropertyChanged(nameof(IsDepositWorkflowInProgress));
        OnPropertyChanged(nameof(DepositWorkflowInProgressMessage));
    }

    partial void OnIsBalanceQueryInProgressChanged(bool value)
    {
        // Same set as for the deposit flag except DepositNextStepGuidance, which reads only the
        // deposit flag.
        ResumeVoteHistoryCommand.NotifyCanExecuteChanged();
        ResumeDepositHistoryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRequestDeposit));
        OnPropertyChanged(nameof(IsDepositAmountInputEnabled));
        OnPropertyChanged(nameof(DepositRequestUnavailableReason));
        OnPropertyChanged(nameof(IsDepositWorkflowInProgress));
        OnPropertyChanged(nameof(DepositWorkflowInProgressMessage));
    }
}
