/*
 * Declares how the detail dialog of a recorded training run opens.
 */
using GalreMex.Services.Training.Runs;

namespace GalreMex.Services.Training;

/// <summary>学習ランの詳細ダイアログの表示</summary>
public interface ITrainingRunDetailPresenter
{
    void Show(Run run);
}
