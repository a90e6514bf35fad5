using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Labeling;

/// <summary>
/// タスクラベラーの登録と検索
/// </summary>
public interface ILabelerRegistry
{
    /// <summary>ラベラーを登録する。同じIDのラベラーは置き換える</summary>
    void Register(ILabeler labeler);

    /// <summary>IDでラベラーを引く（大文字小文字を区別）。見つからなければ null</summary>
    ILabeler? GetById(string id);

    /// <summary>目的変数の種類でラベラーを引く。見つからなければ null</summary>
    ILabeler? GetByTargetType(TargetType targetType);

    /// <summary>登録済みのラベラー一覧</summary>
    IReadOnlyList<ILabeler> GetAll();
}
