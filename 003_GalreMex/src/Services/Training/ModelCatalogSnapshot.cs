/*
 * Immutable pair of the available saved-model list and a flag telling whether any model failed to
 * load.
 */
using System;
using System.Collections.Generic;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training;

/// <summary>利用可能モデルのスナップショット。</summary>
public sealed class ModelCatalogSnapshot {
    public ModelCatalogSnapshot(IReadOnlyList<SavedModelInfo> models, bool HasLoadFailures) {
        // A null list throws; an empty list is accepted.
        Models = models ?? throw new ArgumentNullException(nameof(models));
        this.HasLoadFailures = HasLoadFailures;
    }
    public IReadOnlyList<SavedModelInfo> Models { get; }
    public bool HasLoadFailures { get; }
}
