/*
 * Keeps a list of feature definitions, each name present only once, filled from the constructor's
 * sequence and later Register calls, and answers lookups by category or by name.
 * BasicFeatureDefinition is a plain immutable definition whose dependency list defaults to empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.Features;

/// <summary>
/// 特徴量カタログの実装
/// </summary>
public class FeatureRegistry : IFeatureRegistry
{
    private readonly List<IFeatureDefinition> _features = new();
    
    public FeatureRegistry(IEnumerable<IFeatureDefinition> features)
    {
        foreach (var feature in features)
        {
            // A repeated name in the injected sequence throws here and aborts construction.
            Register(feature);
        }
    }
    
    public void Register(IFeatureDefinition definition)
    {
        // The check uses ordinal, case-sensitive string equality, so "Speed" and "speed" both
        // register.
        if (_features.Any(f => f.Name == definition.Name))
        {
            throw new InvalidOperationException($"特徴量 '{definition.Name}' は既に登録されています");
        }
        
        _features.Add(definition);
    }
    
    public IReadOnlyList<IFeatureDefinition> GetRegisteredFeatures()
    {
        // A read-only wrapper over the live list, so later Register calls show through it.
        return _features.AsReadOnly();
    }
    
    public IReadOnlyList<IFeatureDefinition> GetFeaturesByCategory(FeatureCategory category)
    {
        // ToList copies the matches, so the result does not change after later registrations.
        return _features.Where(f => f.Category == category).ToList().AsReadOnly();
    }
    
    public IFeatureDefinition? GetFeatureByName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            // Null or empty names return null without scanning the list.
            return null;
        }
        return _features.FirstOrDefault(f => f.Name == name);
    }
}

/// <summary>
/// 基本的な特徴量定義の実装
/// </summary>
public class BasicFeatureDefinition : IFeatureDefinition
{
    public string Name { get; }
    public string Description { get; }
    public FeatureCategory Category { get; }
    public FeatureType FeatureType { get; }
    public IReadOnlyList<string> Dependencies { get; }
    
    public BasicFeatureDefinition(
        string name,
        string description,
        FeatureCategory category,
        FeatureType type,
        IEnumerable<string>? dependencies = null)
    {
        Name = name;
        Description = description;
        Category = category;
        FeatureType = type;
        // Copies the dependencies into a new list; null gives an empty list.
        Dependencies = (dependencies?.ToList() ?? new List<string>()).AsReadOnly();
    }
}
