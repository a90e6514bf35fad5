/*
 * Supplies the TorchSharp trainer definitions, each built with the device provider injected into
 * this provider.
 */
using System;
using System.Collections.Generic;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using GalreMex.Trainers.TorchSharp.Definitions;

namespace GalreMex.Trainers.TorchSharp;

/// <summary>
/// TorchSharp ベースのニューラルネットワーク Trainer を提供するプロバイダー
/// </summary>
public sealed class TorchSharpTrainerProvider : ITrainerProvider
{
    private readonly ITorchDeviceProvider _deviceProvider;

    public TorchSharpTrainerProvider(ITorchDeviceProvider deviceProvider)
    {
        // A null provider throws ArgumentNullException at construction.
        _deviceProvider = deviceProvider
            ?? throw new ArgumentNullException(nameof(deviceProvider));
    }

    /// <summary>
    /// The iterator creates fresh definition instances on each enumeration. They come in the order
    /// binary, embedding binary, regression, embedding regression.
    /// </summary>
    public IEnumerable<ITrainerDefinition> GetDefinitions()
    {
        yield return new MlpBinaryDefinition(_deviceProvider);
        yield return new MlpWithEmbeddingBinaryDefinition(_deviceProvider);
        yield return new MlpRegressionDefinition(_deviceProvider);
        yield return new MlpWithEmbeddingRegressionDefinition(_deviceProvider);
    }
}
