/*
 * Holds trainer definitions keyed by Id, filled from the given providers at construction and
 * afterwards through Register. Construction rejects an Id that appears twice across providers,
 * while Register silently replaces an existing entry. Every list query builds on GetAll, which
 * orders built-in Ids by a fixed display rank and then orders everything else by ordinal Id, so
 * GetByTaskType and GetRecommended inherit that order.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// ITrainerRegistry の標準実装。
/// コンストラクタに渡された ITrainerProvider 群を起点にトレーナー定義を読み込む。
/// </summary>
public class TrainerRegistry : ITrainerRegistry
{
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so Ids that differ only in letter
    /// case are stored as distinct trainers.
    /// </summary>
    private readonly Dictionary<string, ITrainerDefinition> _trainers = new();

    /// <summary>
    /// トレーナー種別ごとのプロバイダから初期化。
    /// 外部プロバイダを差し込めば、本体編集なしでトレーナーを追加できる。
    /// </summary>
    public TrainerRegistry(IEnumerable<ITrainerProvider> providers)
    {
        // Providers are read in enumeration order, and the first duplicate Id throws, so the
        // registry is never constructed.
        foreach (var provider in providers)
        {
            foreach (var definition in provider.GetDefinitions())
            {
                if (!_trainers.TryAdd(definition.Id, definition))
                {
                    throw new InvalidOperationException(
                        $"Duplicate trainer id '{definition.Id}' from provider '{provider.GetType().FullName}'.");
                }
            }
        }
    }

    /// <inheritdoc />
    public void Register(ITrainerDefinition definition)
    {
        // The indexer assignment replaces any existing definition with the same Id, unlike the
        // TryAdd used during construction.
        _trainers[definition.Id] = definition;
    }

    /// <inheritdoc />
    public ITrainerDefinition? GetById(string id)
    {
        // A null or empty Id returns null before the lookup, which would otherwise throw on a null
        // key.
        if (string.IsNullOrEmpty(id)) return null;
        return _trainers.TryGetValue(id, out var t) ? t : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<ITrainerDefinition> GetAll()
    {
        // Each call sorts afresh and returns a new list. Example: Ids custom-a, sdca-logistic and
        // lightgbm-binary come out as lightgbm-binary (rank 0), sdca-logistic (rank 3), then
        // custom-a (int.MaxValue).
        return _trainers.Values
            .OrderBy(t => BuiltInDisplayOrder.TryGetValue(t.Id, out var idx) ? idx : int.MaxValue)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 組み込みトレーナーの表示順 (LightGBM 第一)。
    /// 未定義 ID は Ordinal 順で末尾に並ぶ。
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> BuiltInDisplayOrder = new Dictionary<string, int>
    {
        ["lightgbm-binary"] = 0,
        ["fasttree-binary"] = 1,
        ["fastforest-binary"] = 2,
        ["sdca-logistic"] = 3,
        ["linearsvm-binary"] = 4,
        ["lightgbm-regression"] = 5,
        ["fasttree-regression"] = 6,
        ["fastforest-regression"] = 7,
        ["sdca-regression"] = 8,
        ["lightgbm-ranking"] = 9,
        ["torchsharp-mlp-binary"] = 10,
        ["torchsharp-mlp-embedding-binary"] = 11,
        ["torchsharp-mlp-regression"] = 12,
        ["torchsharp-mlp-embedding-regression"] = 13,
    };

    /// <inheritdoc />
    public IReadOnlyList<ITrainerDefinition> GetByTaskType(TaskType taskType)
    {
        // Filtering keeps GetAll's display order, which GetRecommended relies on when it picks the
        // first candidate.
        return GetAll().Where(t => t.SupportedTask == taskType).ToList();
    }

    /// <inheritdoc />
    public ITrainerDefinition? GetRecommended(TaskType taskType)
    {
        // Takes the first lightgbm-prefixed candidate in display order, else the first candidate
        // of any kind, and returns null when no trainer supports the task.
        var candidates = GetByTaskType(taskType);
        // 推奨順: LightGBM (Id が "lightgbm" で始まる) > 表示順で先頭のもの
        return candidates.FirstOrDefault(t => t.Id.StartsWith("lightgbm", StringComparison.Ordinal))
            ?? candidates.FirstOrDefault();
    }
}
