using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    /// <summary>
    /// DatasetGeneration 経路の <see cref="DatasetRow"/> を <see cref="IDerivedFeatureRow"/> に
    /// アダプトする薄いラッパー。
    /// - GetSourceValue: Features -> Identifiers の順（後者に列キーがあれば ID 列を参照できる）。
    /// - SetDerivedValue: Features に派生特徴量 ID のキーで Double? を格納する
    /// </summary>
    public sealed class DatasetRowAdapter : IDerivedFeatureRow
    {
        private readonly DatasetRow _row;

        public DatasetRowAdapter(DatasetRow row)
        {
            _row = row;
        }

        /// <summary>
        /// Features win over Identifiers when both hold the key; a key in neither yields null,
        /// which TryToDouble treats as missing.
        /// </summary>
        public object GetSourceValue(string columnKey)
        {
            if (_row.Features.TryGetValue(columnKey, out var featureValue))
            {
                return featureValue;
            }

            if (_row.Identifiers.TryGetValue(columnKey, out var identifier))
            {
                return identifier;
            }

            return null;
        }

        public bool ContainsSource(string columnKey)
        {
            return _row.Features.ContainsKey(columnKey) || _row.Identifiers.ContainsKey(columnKey);
        }

        /// <summary>
        /// Overwrites any earlier value under the same id, so a spec id equal to a source key
        /// replaces that source column.
        /// </summary>
        public void SetDerivedValue(string id, double? value)
        {
            _row.Features[id] = value;
        }
    }
}
