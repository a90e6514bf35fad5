namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 「値 + 表示文言」をひとつにまとめた型。コンボボックスの項目などに用いる。
/// </summary>
/// <param name="Value">項目に対応する値。</param>
/// <param name="Label">画面に表示する文言。</param>
/// <typeparam name="T">項目に対応する値の型。</typeparam>
public sealed class LabeledValue<T>
{
    /// <summary>項目に対応する値。</summary>
    public T Value { get; }

    /// <summary>画面に表示する文言。</summary>
    public string Label { get; }

    /// <summary>
    /// Value and Label are stored as given, without null checks, and cannot change afterwards.
    /// </summary>
    public LabeledValue(T value, string label)
    {
        Value = value;
        Label = label;
    }

    /// <summary>コンボボックスの既定のテンプレート(要素の表示文字列を呼ぶ)から正しく表示されるよう、
    /// <see cref="object.ToString"/> を Label にそろえる。</summary>
    public override string ToString() => Label;
}
