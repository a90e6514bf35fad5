/*
 * Keeps the best score seen across tuning trials together with its parameters, its trial number
 * and a count of consecutive trials that did not improve it. Every property read and the update in
 * TryUpdateBest take the same lock, so callers on several threads see score, parameters and trial
 * number change together. State can be seeded from saved values, and double.MinValue serves as the
 * "no score yet" marker that BestScoreOrNull turns into null.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// ベストスコアとそのパラメータを追跡するクラス
/// </summary>
internal class BestScoreTracker
{
    private double _bestScore;
    private Dictionary<string, object> _bestParameters;
    private int _bestTrialNumber;
    private int _trialsWithoutImprovement;
    /// <summary>
    /// Guards every read and write of the fields above; all members lock on this one object.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// 初期化
    /// </summary>
    /// <param name="initialBestScore">初期ベストスコア（保存済み状態から復元する場合）</param>
    /// <param name="initialBestParameters">初期ベストパラメータ</param>
    /// <param name="initialTrialsWithoutImprovement">初期改善なし試行回数</param>
    public BestScoreTracker(double initialBestScore = double.MinValue,
        Dictionary<string, object>? initialBestParameters = null,
        int initialTrialsWithoutImprovement = 0)
    {
        _bestScore = initialBestScore;
        _bestParameters = initialBestParameters ?? new Dictionary<string, object>();
        // The trial number is not restored, so after resuming it stays 0 until a new improvement
        // is recorded.
        _bestTrialNumber = 0;
        _trialsWithoutImprovement = initialTrialsWithoutImprovement;
    }

    /// <summary>
    /// ベストスコア
    /// </summary>
    public double BestScore
    {
        get
        {
            lock (_lockObject)
            {
                return _bestScore;
            }
        }
    }

    /// <summary>
    /// ベストスコア（nullable版）
    /// </summary>
    public double? BestScoreOrNull
    {
        get
        {
            lock (_lockObject)
            {
                // Only the sentinel maps to null; a restored best of -0.5, for example, is
                // returned as-is.
                return _bestScore > double.MinValue ? _bestScore : null;
            }
        }
    }

    /// <summary>
    /// ベストパラメータ
    /// </summary>
    public Dictionary<string, object> BestParameters
    {
        get
        {
            lock (_lockObject)
            {
                // Returns a copy so callers cannot add or remove stored entries outside the lock;
                // the value objects themselves are shared, not cloned.
                return new Dictionary<string, object>(_bestParameters);
            }
        }
    }

    /// <summary>
    /// ベスト試行番号
    /// </summary>
    public int BestTrialNumber
    {
        get
        {
            lock (_lockObject)
            {
                return _bestTrialNumber;
            }
        }
    }

    /// <summary>
    /// 改善なし試行回数
    /// </summary>
    public int TrialsWithoutImprovement
    {
        get
        {
            lock (_lockObject)
            {
                return _trialsWithoutImprovement;
            }
        }
    }

    /// <summary>
    /// ベストスコアを更新を試みる
    /// </summary>
    /// <param name="score">新しいスコア</param>
    /// <param name="parameters">パラメータ</param>
    /// <param name="trialNumber">試行番号</param>
    /// <param name="isHigherBetter">高いほど良いか</param>
    /// <param name="earlyStoppingConfig">早期終了設定（連続未改善の判定に使用）</param>
    /// <returns>ベストスコアを更新した場合はtrue</returns>
    public bool TryUpdateBest(double score, Dictionary<string, object> parameters,
        int trialNumber, bool isHigherBetter, EarlyStoppingConfig earlyStoppingConfig)
    {
        lock (_lockObject)
        {
            // With early stopping enabled, the decision is delegated to its HasImproved. Otherwise
            // a strict comparison is used, so an equal score counts as no improvement: with a best
            // of 0.80 and higher-is-better, a score of 0.80 returns false.
            var improved = earlyStoppingConfig != null && earlyStoppingConfig.Enabled
                ? earlyStoppingConfig.HasImproved(_bestScore, score, isHigherBetter)
                : (isHigherBetter ? score > _bestScore : score < _bestScore);

            if (improved)
            {
                _bestScore = score;
                // Copies the caller's dictionary so that later changes to it do not alter the
                // recorded best.
                _bestParameters = new Dictionary<string, object>(parameters);
                _bestTrialNumber = trialNumber;
                _trialsWithoutImprovement = 0;
                return true;
            }
            else
            {
                // Counts consecutive misses and is reset only on improvement, so three failed
                // trials after a new best leave the count at 3.
                _trialsWithoutImprovement++;
                return false;
            }
        }
    }
}
