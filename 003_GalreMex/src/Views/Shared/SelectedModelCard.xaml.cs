/*
 * User control showing the selected model, with read-only dependency properties derived from its
 * inputs. HasModel follows whether Model is null, and EffectiveEmptyText follows HasAnyModel,
 * EmptyText and NoModelsAtAllText. Property-changed callbacks compute these derived values and
 * write them through private keys, so bindings receive change notifications while outside code
 * cannot set them. The change button only raises a bubbling routed event; handling it and
 * replacing Model is left to an ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using GalreMex.Services.Training.Models;

namespace GalreMex.Views.Shared;

/// <summary>
/// 複数のページで共通する「選択中モデルのカード」。
/// モデル名 ＋ スコープ情報 ＋ 変更ボタンを 1 枚の帯に並べる。
/// 変更ボタンは <see cref="ChangeRequestedEvent"/> を発行し、実際の差し替えはホスト側が行う。
/// </summary>
public partial class SelectedModelCard : UserControl
{
    /// <summary>
    /// The change callback keeps HasModel in step; the default of null matches HasModel's own
    /// default of false.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(
            nameof(Model),
            typeof(SavedModelInfo),
            typeof(SelectedModelCard),
            new PropertyMetadata(null, OnModelChanged));

    /// <summary>
    /// The key stays private so only OnModelChanged can write HasModel; the public HasModelProperty
    /// below exposes it for binding.
    /// </summary>
    private static readonly DependencyPropertyKey HasModelPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasModel),
            typeof(bool),
            typeof(SelectedModelCard),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasModelProperty = HasModelPropertyKey.DependencyProperty;

    /// <summary>
    /// モデルが未選択のときの案内文（既定「モデルが選択されていません」）。
    /// 実際に表示する値は <see cref="EffectiveEmptyText"/>（<see cref="HasAnyModel"/> が
    /// false のときは <see cref="NoModelsAtAllText"/>）を読む。
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(
            nameof(EmptyText),
            typeof(string),
            typeof(SelectedModelCard),
            new PropertyMetadata("モデルが選択されていません", OnEmptyStateInputChanged));

    /// <summary>
    /// 保存済みモデルがあるか（既定 true）。
    /// 無ければ <see cref="NoModelsAtAllText"/> を、あれば <see cref="EmptyText"/> を表示する。
    /// </summary>
    public static readonly DependencyProperty HasAnyModelProperty =
        DependencyProperty.Register(
            nameof(HasAnyModel),
            typeof(bool),
            typeof(SelectedModelCard),
            new PropertyMetadata(true, OnEmptyStateInputChanged));

    /// <summary>
    /// 保存済みモデルが 1 件もないときの案内文（<see cref="HasAnyModel"/> が false のとき表示する）。
    /// </summary>
    public static readonly DependencyProperty NoModelsAtAllTextProperty =
        DependencyProperty.Register(
            nameof(NoModelsAtAllText),
            typeof(string),
            typeof(SelectedModelCard),
            new PropertyMetadata(
                "学習済みモデルがまだありません。学習ページでモデルを作成できます",
                OnEmptyStateInputChanged));

    /// <summary>
    /// Its default equals EmptyText's default, which is correct for HasAnyModel's initial value of
    /// true, because the callback runs only after some input changes.
    /// </summary>
    private static readonly DependencyPropertyKey EffectiveEmptyTextPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(EffectiveEmptyText),
            typeof(string),
            typeof(SelectedModelCard),
            new PropertyMetadata("モデルが選択されていません"));

    /// <summary>今表示している案内文。<see cref="HasAnyModel"/> が true のあいだは
    /// <see cref="EmptyText"/>、false のあいだは <see cref="NoModelsAtAllText"/>。
    /// 読み取り専用の依存プロパティで、<see cref="OnEmptyStateInputChanged"/> が書き戻して通知する。</summary>
    public static readonly DependencyProperty EffectiveEmptyTextProperty =
        EffectiveEmptyTextPropertyKey.DependencyProperty;

    /// <summary>「モデル選択窓で現行モデルを差し替える」操作が要求されたことを通知する。</summary>
    public static readonly RoutedEvent ChangeRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(ChangeRequested),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(SelectedModelCard));

    public SelectedModelCard()
    {
        InitializeComponent();
    }

    /// <summary>選択中モデル。null は未選択。</summary>
    public SavedModelInfo? Model
    {
        get => (SavedModelInfo?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// Reads the value that OnModelChanged last stored; there is no public setter.
    /// </summary>
    public bool HasModel => (bool)GetValue(HasModelProperty);

    /// <summary>
    /// モデルが未選択のときの案内文（既定値と表示条件は
    /// <see cref="EmptyTextProperty"/> の説明を参照）。
    /// </summary>
    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>保存済みの予想モデルがあるか（表示条件は
    /// <see cref="HasAnyModelProperty"/> の説明を参照）。</summary>
    public bool HasAnyModel
    {
        get => (bool)GetValue(HasAnyModelProperty);
        set => SetValue(HasAnyModelProperty, value);
    }

    /// <summary>モデルが 0 件のときの案内文（表示条件は
    /// <see cref="NoModelsAtAllTextProperty"/> の説明を参照）。</summary>
    public string NoModelsAtAllText
    {
        get => (string)GetValue(NoModelsAtAllTextProperty);
        set => SetValue(NoModelsAtAllTextProperty, value);
    }

    /// <summary>現在表示している案内文（読み取り専用）。</summary>
    public string EffectiveEmptyText => (string)GetValue(EffectiveEmptyTextProperty);

    public event RoutedEventHandler ChangeRequested
    {
        add => AddHandler(ChangeRequestedEvent, value);
        remove => RemoveHandler(ChangeRequestedEvent, value);
    }

    /// <summary>案内文の入力のいずれかが変わったときに <see cref="EffectiveEmptyText"/> を計算し直して通知する。</summary>
    private static void OnEmptyStateInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SelectedModelCard card) return;
        // All three inputs are re-read whichever one changed. For example, setting HasAnyModel to
        // false switches to NoModelsAtAllText even if EmptyText was set earlier. Editing EmptyText
        // while HasAnyModel is false leaves the shown text unchanged.
        card.SetValue(EffectiveEmptyTextPropertyKey,
            card.HasAnyModel ? card.EmptyText : card.NoModelsAtAllText);
    }

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only null counts as no model; any SavedModelInfo instance, whatever its contents, sets
        // HasModel to true.
        if (d is SelectedModelCard card)
            card.SetValue(HasModelPropertyKey, e.NewValue is not null);
    }

    private void OnChangeClick(object sender, RoutedEventArgs e)
    {
        // The card raises the event with itself as source and never changes Model itself. Because
        // the event bubbles, a hosting page can handle it on any ancestor.
        RaiseEvent(new RoutedEventArgs(ChangeRequestedEvent, this));
    }
}
