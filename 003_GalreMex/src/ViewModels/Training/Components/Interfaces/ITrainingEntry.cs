namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// ビジー区間への入場を表すエントリ。Dispose で区間を抜ける。
/// </summary>
public interface ITrainingEntry : System.IDisposable
{
    /// <summary>
    /// エントリが有効かどうか
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// 学習区間を開始します
    /// </summary>
    void BeginTraining();

    /// <summary>
    /// 学習区間を終了します
    /// </summary>
    void EndTraining();
}
