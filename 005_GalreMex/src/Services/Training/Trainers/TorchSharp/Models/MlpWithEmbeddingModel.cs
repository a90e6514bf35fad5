/*
 * Defines a feed-forward network whose input rows mix numeric columns with categorical columns
 * stored as numbers, plus two plain records that hold its shape. The constructor builds one
 * embedding table per categorical config, then a chain of linear, batch-norm and optional dropout
 * blocks. The first block's width is the numeric width plus the summed embedding widths. forward
 * splits each row by FeatureIndex and looks up the categorical columns. It puts numeric columns
 * first and embeddings after in config order, then runs the hidden blocks and the output layer.
 * GetArchitectureInfo copies the sizes and category mappings into the records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Models
{
    /// <summary>
    /// Embedding Layer付きMLPモデル
    /// カテゴリカル変数を低次元の密ベクトルに変換して特徴量数を削減
    /// </summary>
    public class MlpWithEmbeddingModel : nn.Module<Tensor, Tensor>
    {
        /// <summary>
        /// _embeddings and _embeddingConfigs are kept in the same order, because forward pairs them
        /// by position with Zip.
        /// </summary>
        private readonly List<Embedding> _embeddings = [];
        private readonly List<EmbeddingConfig> _embeddingConfigs;
        /// <summary>
        /// _fcLayers and _bnLayers get one entry per hidden size; _dropoutLayers gets the same
        /// count when dropoutRate is above zero and stays empty otherwise.
        /// </summary>
        private readonly List<Linear> _fcLayers = [];
        private readonly List<BatchNorm1d> _bnLayers = [];
        private readonly List<Dropout> _dropoutLayers = [];
        private readonly Linear _outputLayer;
        private readonly string _activation;
        private readonly int _numericInputSize;
        private readonly int _totalInputSize;
        private readonly int[] _hiddenSizes;
        private readonly int _outputSize;

        public int NumericInputSize => _numericInputSize;
        public int TotalInputSize => _totalInputSize;
        public int[] HiddenSizes => _hiddenSizes;
        public int OutputSize => _outputSize;
        public IReadOnlyList<EmbeddingConfig> EmbeddingConfigs => _embeddingConfigs;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="numericInputSize">数値特徴量の入力次元数</param>
        /// <param name="embeddingConfigs">Embedding設定のリスト</param>
        /// <param name="hiddenSizes">隠れ層のサイズ配列</param>
        /// <param name="outputSize">出力次元数</param>
        /// <param name="dropoutRate">ドロップアウト率</param>
        /// <param name="activation">活性化関数の種類</param>
        public MlpWithEmbeddingModel(
            int numericInputSize,
            List<EmbeddingConfig> embeddingConfigs,
            int[] hiddenSizes,
            int outputSize,
            double dropoutRate = 0.2,
            string activation = "ReLU") : base("MlpWithEmbedding")
        {
            _numericInputSize = numericInputSize;
            _embeddingConfigs = embeddingConfigs;
            _hiddenSizes = hiddenSizes;
            _outputSize = outputSize;
            _activation = activation;

            // Embeddingレイヤーを作成
            var totalEmbeddingDim = 0;
            foreach (var config in embeddingConfigs)
            {
                // The table has NumCategories + 1 rows, so valid indices are 0 through
                // NumCategories. For NumCategories 10 and EmbeddingDim 4 this is an 11 by 4 table,
                // and an index outside 0..10 fails at lookup.
                var embedding = nn.Embedding(config.NumCategories + 1, config.EmbeddingDim);
                _embeddings.Add(embedding);
                // This registration name becomes the prefix of the table's parameter names in the
                // module's state, so those names depend on ColumnName.
                register_module("emb_" + config.ColumnName, embedding);
                totalEmbeddingDim += config.EmbeddingDim;
            }

            // This is the input width of the first Linear. With numericInputSize 5 and embedding
            // dims 4 and 3 it is 12. It only matches what forward builds when the input has
            // exactly numericInputSize columns outside the configured feature indices.
            _totalInputSize = numericInputSize + totalEmbeddingDim;

            // 隠れ層を作成
            var inputSize = _totalInputSize;
            for (var i = 0; i < hiddenSizes.Length; i++)
            {
                var fc = nn.Linear(inputSize, hiddenSizes[i]);
                _fcLayers.Add(fc);
                register_module($"fc{i}", fc);

                // Each BatchNorm normalizes its hiddenSizes[i] units over the batch, right after
                // the Linear of the same index.
                var bn = nn.BatchNorm1d(hiddenSizes[i]);
                _bnLayers.Add(bn);
                register_module($"bn{i}", bn);

                // A rate of zero or less adds no dropout layer at all, which is why forward checks
                // _dropoutLayers.Count before using one.
                if (dropoutRate > 0)
                {
                    var dropout = nn.Dropout(dropoutRate);
                    _dropoutLayers.Add(dropout);
                    register_module($"drop{i}", dropout);
                }

                inputSize = hiddenSizes[i];
            }

            // 出力層
            _outputLayer = nn.Linear(inputSize, outputSize);
            register_module("output", _outputLayer);
        }

        public override Tensor forward(Tensor input)
        {
            // Every tensor created in this method is disposed when the scope ends, except the
            // result moved out on return.
            using var scope = NewDisposeScope();

            // Embeddingを使用するフィーチャのインデックスセットを作成
            var embeddingFeatureIndices = new HashSet<int>();
            foreach (var config in _embeddingConfigs)
            {
                embeddingFeatureIndices.Add(config.FeatureIndex);
            }

            // 数値特徴量を抽出（Embeddingを使用しないフィーチャのみ）
            var numFeatures = (int)input.size(1);
            var numericIndicesList = new List<int>();
            for (var i = 0; i < numFeatures; i++)
            {
                if (!embeddingFeatureIndices.Contains(i))
                {
                    numericIndicesList.Add(i);
                }
            }

            Tensor numericInput;
            if (numericIndicesList.Count > 0)
            {
                var numericIndicesTensor = tensor(numericIndicesList.ToArray(), device: input.device,
                    dtype: ScalarType.Int64);
                numericInput = input.index_select(1, numericIndicesTensor);
            }
            else
            {
                // 数値特徴量がない場合は空のテンソル（batch_size, 0）
                numericInput = zeros(new long[] { input.size(0), 0 }, device: input.device);
            }

            // Embeddingレイヤー適用
            var embeddedFeatures = new List<Tensor>();
            foreach (var (embedding, config) in _embeddings.Zip(_embeddingConfigs))
            {
                // フィーチャインデックスから該当する列を取得
                var categoricalInput = input.narrow(1, config.FeatureIndex, 1)
                    .squeeze(1)
                    .to(ScalarType.Int64); // LongタイプにキャストしてEmbeddingの入力に

                // Embeddingレイヤー適用
                embeddedFeatures.Add(embedding.forward(categoricalInput));
            }

            // 数値特徴量とEmbedding特徴量を結合
            List<Tensor> allFeatures = [numericInput];
            allFeatures.AddRange(embeddedFeatures);

            // Numeric columns come first and embeddings follow in config order, for a width of
            // TotalInputSize. The first Linear's weights are laid out against this order.
            var combined = cat(allFeatures.ToArray(), 1);

            // 隠れ層を適用
            var layerInput = combined;
            for (var i = 0; i < _fcLayers.Count; i++)
            {
                // Each hidden block runs Linear, then BatchNorm, then the activation, then dropout
                // when one exists.
                layerInput = _fcLayers[i].forward(layerInput);
                layerInput = _bnLayers[i].forward(layerInput);
                layerInput = ApplyActivation(layerInput);

                if (i < _dropoutLayers.Count)
                {
                    layerInput = _dropoutLayers[i].forward(layerInput);
                }
            }

            // 出力層
            layerInput = _outputLayer.forward(layerInput);

            // Moving the output to the outer scope keeps it alive after the inner scope disposes
            // the intermediates.
            return layerInput.MoveToOuterDisposeScope();
        }

        private Tensor ApplyActivation(Tensor x)
        {
            // Matching is case-insensitive, so "ReLU" selects relu, and any unrecognized name also
            // falls back to relu. The name is lowercased again on every call, once per hidden
            // layer.
            return _activation.ToLowerInvariant() switch
            {
                "relu" => nn.functional.relu(x),
                "leakyrelu" => nn.functional.leaky_relu(x),
                "gelu" => nn.functional.gelu(x),
                "tanh" => nn.functional.tanh(x),
                "sigmoid" => nn.functional.sigmoid(x),
                "elu" => nn.functional.elu(x, 1.0),
                "selu" => nn.functional.selu(x),
                _ => nn.functional.relu(x)
            };
        }

        /// <summary>
        /// アーキテクチャ情報を取得（保存用）
        /// </summary>
        public MlpWithEmbeddingArchitectureInfo GetArchitectureInfo()
        {
            // HiddenSizes is the same array the model holds. FeatureIndex is not carried into
            // EmbeddingConfigInfo.
            return new MlpWithEmbeddingArchitectureInfo
            {
                NumericInputSize = _numericInputSize,
                TotalInputSize = _totalInputSize,
                HiddenSizes = _hiddenSizes,
                OutputSize = _outputSize,
                EmbeddingConfigs = _embeddingConfigs.Select(c => new EmbeddingConfigInfo
                {
                    ColumnName = c.ColumnName,
                    NumCategories = c.NumCategories,
                    EmbeddingDim = c.EmbeddingDim,
                    CategoryToIndex = c.CategoryToIndex
                }).ToList()
            };
        }
    }

    /// <summary>
    /// MlpWithEmbedding モデルのアーキテクチャ情報
    /// </summary>
    public class MlpWithEmbeddingArchitectureInfo
    {
        public int NumericInputSize { get; init; }
        public int TotalInputSize { get; init; }
        /// <summary>
        /// Collections default to empty, so an instance built without setting them holds no nulls.
        /// </summary>
        public int[] HiddenSizes { get; init; } = [];
        public int OutputSize { get; init; }
        public List<EmbeddingConfigInfo> EmbeddingConfigs { get; init; } = [];
    }

    /// <summary>
    /// Embedding設定情報（保存用）
    /// </summary>
    public class EmbeddingConfigInfo
    {
        /// <summary>
        /// ColumnName and CategoryToIndex default to empty values rather than null.
        /// </summary>
        public string ColumnName { get; init; } = string.Empty;
        public int NumCategories { get; init; }
        public int EmbeddingDim { get; init; }
        public Dictionary<string, int> CategoryToIndex { get; init; } = [];
    }
}
