/*
 * Builds a feed-forward network in which each hidden width gets a fully connected layer, a batch
 * normalisation layer and, when the rate is positive, a dropout layer. Every layer is registered
 * under an indexed name (fc{i}, bn{i}, drop{i}, output). The forward pass runs these blocks in
 * order, applies the activation chosen by name after each normalisation, and ends with a plain
 * linear output layer.
 */
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Models;

/// <summary>
/// 多層パーセプトロン（MLP）モデル
/// Linear → BatchNorm → 活性化関数 → Dropout の繰り返し構造
/// </summary>
public class MlpModel : nn.Module<Tensor, Tensor>
{
    /// <summary>
    /// These lists are indexed by hidden layer. _fcLayers and _bnLayers hold one entry per hidden
    /// size, while _dropoutLayers is either the same length or empty.
    /// </summary>
    private readonly List<Linear> _fcLayers;
    private readonly List<BatchNorm1d> _bnLayers;
    private readonly List<Dropout> _dropoutLayers;
    private readonly Linear _outputLayer;
    /// <summary>
    /// Kept as given and lower-cased on every forward call, so matching ignores case.
    /// </summary>
    private readonly string _activation;
    private readonly int _inputSize;
    private readonly int[] _hiddenSizes;
    private readonly int _outputSize;

    /// <summary>
    /// MLPモデルを作成
    /// </summary>
    /// <param name="inputSize">入力特徴量の次元</param>
    /// <param name="hiddenSizes">隠れ層のサイズ配列</param>
    /// <param name="outputSize">出力サイズ（分類:1, 回帰:1, 多項分類:クラス数）</param>
    /// <param name="dropoutRate">ドロップアウト率</param>
    /// <param name="activation">活性化関数名（"ReLU", "LeakyReLU", "GELU"等）</param>
    public MlpModel(
        int inputSize,
        int[] hiddenSizes,
        int outputSize,
        double dropoutRate = 0.2,
        string activation = "ReLU") : base("MLP")
    {
        _inputSize = inputSize;
        _hiddenSizes = hiddenSizes;
        _outputSize = outputSize;
        _activation = activation;

        _fcLayers = new List<Linear>();
        _bnLayers = new List<BatchNorm1d>();
        _dropoutLayers = new List<Dropout>();

        // Chains layer widths. For example, inputSize 10 with hiddenSizes [64, 32] and outputSize
        // 1 yields Linear 10→64, Linear 64→32 and then output 32→1.
        var prevSize = inputSize;

        // 隠れ層を構築
        for (var i = 0; i < hiddenSizes.Length; i++)
        {
            var hiddenSize = hiddenSizes[i];

            // 全結合層
            var fc = nn.Linear(prevSize, hiddenSize);
            _fcLayers.Add(fc);
            // The registered names become the keys of the module's parameters and saved state, so
            // renaming or reordering layers changes the layout of saved weights.
            register_module($"fc{i}", fc);

            // バッチ正規化
            var bn = nn.BatchNorm1d(hiddenSize);
            _bnLayers.Add(bn);
            register_module($"bn{i}", bn);

            // ドロップアウト
            if (dropoutRate > 0)
            {
                var dropout = nn.Dropout(dropoutRate);
                _dropoutLayers.Add(dropout);
                register_module($"drop{i}", dropout);
            }

            prevSize = hiddenSize;
        }

        // 出力層
        _outputLayer = nn.Linear(prevSize, outputSize);
        register_module("output", _outputLayer);
    }

    /// <summary>
    /// 順伝播
    /// </summary>
    public override Tensor forward(Tensor input)
    {
        // Intermediate tensors created inside this scope are released when it ends; only the value
        // moved out on return survives.
        using var scope = torch.NewDisposeScope();

        var x = input;

        // 隠れ層を通過
        for (var i = 0; i < _fcLayers.Count; i++)
        {
            x = _fcLayers[i].forward(x);
            x = _bnLayers[i].forward(x);
            x = ApplyActivation(x);

            // Because _dropoutLayers is either full or empty, this check skips dropout entirely
            // when it was built with a rate of zero or less.
            if (i < _dropoutLayers.Count)
            {
                x = _dropoutLayers[i].forward(x);
            }
        }

        // 出力層
        x = _outputLayer.forward(x);

        return x.MoveToOuterDisposeScope();
    }

    /// <summary>
    /// 活性化関数を適用
    /// </summary>
    private Tensor ApplyActivation(Tensor x)
    {
        // LeakyReLU uses slope 0.01 and ELU uses alpha 1.0; any name not listed falls back to
        // ReLU.
        return _activation.ToLowerInvariant() switch
        {
            "relu" => torch.nn.functional.relu(x),
            "leakyrelu" => torch.nn.functional.leaky_relu(x, 0.01),
            "gelu" => torch.nn.functional.gelu(x),
            "tanh" => torch.nn.functional.tanh(x),
            "sigmoid" => torch.nn.functional.sigmoid(x),
            "elu" => torch.nn.functional.elu(x, 1.0),
            "selu" => torch.nn.functional.selu(x),
            _ => torch.nn.functional.relu(x)
        };
    }

    /// <summary>
    /// モデルアーキテクチャ情報を取得
    /// </summary>
    public MlpArchitectureInfo GetArchitectureInfo()
    {
        // Reports only the layer sizes; dropout rate and activation are not included.
        return new MlpArchitectureInfo
        {
            InputSize = _inputSize,
            HiddenSizes = _hiddenSizes,
            OutputSize = _outputSize
        };
    }

    /// <summary>
    /// 入力サイズ
    /// </summary>
    public int InputSize => _inputSize;

    /// <summary>
    /// 隠れ層のサイズ配列
    /// </summary>
    public int[] HiddenSizes => _hiddenSizes;

    /// <summary>
    /// 出力サイズ
    /// </summary>
    public int OutputSize => _outputSize;
}

/// <summary>
/// MLPモデルのアーキテクチャ情報
/// </summary>
public class MlpArchitectureInfo
{
    public required int InputSize { get; init; }
    public required int[] HiddenSizes { get; init; } = Array.Empty<int>();
    public required int OutputSize { get; init; }
}
