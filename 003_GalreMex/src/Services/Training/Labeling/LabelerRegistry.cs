/*
 * Keeps labelers in a dictionary keyed by Id, filled through Register from the constructor's
 * sequence, so a later labeler with a repeated Id replaces the earlier one. Lookups go by Id or by
 * the first labeler whose TargetType matches.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Labeling;

/// <summary>
/// ILabelerRegistry の実装
/// </summary>
public class LabelerRegistry : ILabelerRegistry
{
    private readonly Dictionary<string, ILabeler> _labelers = new();

    public LabelerRegistry(IEnumerable<ILabeler> labelers)
    {
        foreach (var labeler in labelers)
        {
            Register(labeler);
        }
    }

    public void Register(ILabeler labeler)
    {
        _labelers[labeler.Id] = labeler;
    }

    public ILabeler? GetById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        return _labelers.TryGetValue(id, out var labeler) ? labeler : null;
    }

    public ILabeler? GetByTargetType(TargetType targetType)
    {
        // When several labelers share a TargetType, dictionary enumeration order decides which one
        // is returned.
        return _labelers.Values.FirstOrDefault(l => l.TargetType == targetType);
    }

    public IReadOnlyList<ILabeler> GetAll()
    {
        return _labelers.Values.ToList();
    }
}
