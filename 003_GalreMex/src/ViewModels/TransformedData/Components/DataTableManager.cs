/*
 * Builds a display DataTable and histogram value lists from a stored TransformedDataResult for a
 * chosen data split. SetData must run before CreateDataTable, because until then CreateDataTable
 * publishes a null table and a zero row count. The table holds the identifier columns first, then
 * the feature columns typed double, then Target. Its rows come from the split's sample rows,
 * capped at MaxDisplayRows. GetColumnValues reads the precomputed per-column value lists, and the
 * All split merges Train, Validation and Test. Clear resets the published properties and the
 * stored result.
 */
using System.CodeDom.Compiler;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.DataPreparation.Models;

namespace GalreMex.ViewModels.TransformedData.Components
{
    /// <summary>
    /// TransformedDataResult から表示用データテーブルを生成・管理するクラス
    /// </summary>
    public partial class DataTableManager : ObservableObject
    {
        /// <summary>
        /// Null until SetData runs. Every read path checks it and returns null or an empty result
        /// instead of throwing.
        /// </summary>
        private TransformedDataResult _dataResult;
        /// <summary>
        /// Sets both which feature columns the table gets and their left-to-right order.
        /// </summary>
        private List<string> _featureColumnOrder;

        /// <summary>
        /// The generated DataTable property raises change notifications. It is set to null whenever
        /// there is nothing to show.
        /// </summary>
        [ObservableProperty]
        private DataTable _dataTable;

        /// <summary>
        /// Rows actually placed in the table, never more than MaxDisplayRows. For example, 2500
        /// sample rows with the default cap of 1000 gives 1000.
        /// </summary>
        [ObservableProperty]
        private int _displayedRowCount;

        /// <summary>
        /// 表示データを設定
        /// </summary>
        public void SetData(TransformedDataResult dataResult)
        {
            _dataResult = dataResult;
            _featureColumnOrder = dataResult.FeatureColumnOrder;
        }

        /// <summary>
        /// 指定された分割タイプのサンプルデータから DataTable を生成
        /// </summary>
        public void CreateDataTable(DataSplitType splitType)
        {
            // Both fields are checked because SetData can store a result whose FeatureColumnOrder
            // is null.
            if (_dataResult == null || _featureColumnOrder == null)
            {
                DataTable = null;
                DisplayedRowCount = 0;
                return;
            }

            var sampleRows = GetSampleRowsForSplitType(splitType);
            // An unknown split type yields null and an empty split yields a count of 0. Both clear
            // the display instead of showing a table with headers only.
            if (sampleRows == null || sampleRows.Count == 0)
            {
                DataTable = null;
                DisplayedRowCount = 0;
                return;
            }

            var dataTable = new DataTable();

            // 識別子カラムを追加
            var identifierKeys = _dataResult.Metadata?.Columns.Identifiers ?? new List<string>();
            // The "ID_" prefix makes each identifier column name differ from a feature column with
            // the same key. A null Metadata gives no identifier columns.
            foreach (var key in identifierKeys)
            {
                dataTable.Columns.Add("ID_" + key, typeof(object));
            }

            // 特徴量カラムを追加
            foreach (var columnName in _featureColumnOrder)
            {
                // DataTable.Columns.Add throws DuplicateNameException on a repeated name, so
                // feature names must be unique and must not equal "Target" or an "ID_" name.
                dataTable.Columns.Add(columnName, typeof(double));
            }

            // ターゲットカラムを追加
            dataTable.Columns.Add("Target", typeof(object));

            // 行データを追加（最大行数制限あり）
            var displayRows = sampleRows.Take(MaxDisplayRows).ToList();
            // Set from the capped list, so it reports the rows shown rather than the size of the
            // split.
            DisplayedRowCount = displayRows.Count;

            foreach (var row in displayRows)
            {
                var dataRow = dataTable.NewRow();

                // 識別子
                foreach (var key in identifierKeys)
                {
                    // RaceId comes from the row property rather than the Identifiers dictionary. A
                    // key missing from Identifiers leaves the cell at its DBNull default.
                    if (key == "RaceId")
                        dataRow["ID_RaceId"] = row.RaceId;
                    else if (row.Identifiers.TryGetValue(key, out var identValue))
                        dataRow["ID_" + key] = identValue ?? DBNull.Value;
                }

                // 特徴量（変換後の値を表示）
                foreach (var columnName in _featureColumnOrder)
                {
                    // A transformed value takes priority. A raw feature is used only when it is a
                    // boxed double, and any other value becomes DBNull. NaN is stored as DBNull so
                    // the cell shows as empty.
                    if (row.TransformedFeatures.TryGetValue(columnName, out var transformedValue))
                    {
                        dataRow[columnName] = double.IsNaN(transformedValue) ? DBNull.Value : transformedValue;
                    }
                    else if (row.Features.TryGetValue(columnName, out var value) && value is double doubleValue)
                    {
                        dataRow[columnName] = double.IsNaN(doubleValue) ? DBNull.Value : doubleValue;
                    }
                    else
                    {
                        dataRow[columnName] = DBNull.Value;
                    }
                }

                // ターゲット
                dataRow["Target"] = row.Target ?? DBNull.Value;

                dataTable.Rows.Add(dataRow);
            }

            // Assigned only after every row is added, so listeners get one notification for a
            // complete table.
            DataTable = dataTable;
        }

        /// <summary>
        /// 分割タイプに応じてサンプル行を取得
        /// </summary>
        private List<DatasetRow> GetSampleRowsForSplitType(DataSplitType splitType)
        {
            if (_dataResult == null)
                return null;

            return splitType switch
            {
                DataSplitType.Train => _dataResult.TrainSampleRows,
                DataSplitType.Validation => _dataResult.ValidationSampleRows,
                DataSplitType.Test => _dataResult.TestSampleRows,
                DataSplitType.All => GetAllSampleRows(),
                _ => null
            };
        }

        /// <summary>
        /// 全サンプル行を取得（Train + Validation + Test を連結）
        /// </summary>
        private List<DatasetRow> GetAllSampleRows()
        {
            if (_dataResult == null)
                return new List<DatasetRow>();

            // Concatenates in Train, Validation, Test order. With 3, 2 and 1 rows this gives 6
            // rows with the Train rows first, so the display cap trims Test rows first.
            var allRows = new List<DatasetRow>();
            allRows.AddRange(_dataResult.TrainSampleRows);
            allRows.AddRange(_dataResult.ValidationSampleRows);
            allRows.AddRange(_dataResult.TestSampleRows);

            return allRows;
        }

        /// <summary>
        /// ヒストグラム用のカラム値を取得
        /// </summary>
        public List<double> GetColumnValues(string columnName, DataSplitType splitType)
        {
            var columnValues = GetColumnValuesForSplitType(splitType);
            if (columnValues == null)
                return new List<double>();

            // A missing dictionary or a missing column both give an empty list. For a single
            // split, the stored list itself is returned.
            return columnValues.TryGetValue(columnName, out var values) ? values : new List<double>();
        }

        /// <summary>
        /// 分割タイプに応じたカラム値辞書を取得
        /// </summary>
        private Dictionary<string, List<double>> GetColumnValuesForSplitType(DataSplitType splitType)
        {
            if (_dataResult == null)
                return null;

            return splitType switch
            {
                DataSplitType.Train => _dataResult.TrainColumnValues,
                DataSplitType.Validation => _dataResult.ValidationColumnValues,
                DataSplitType.Test => _dataResult.TestColumnValues,
                DataSplitType.All => MergeAllColumnValues(),
                _ => null
            };
        }

        /// <summary>
        /// 全カラム値をマージして返す
        /// </summary>
        private Dictionary<string, List<double>> MergeAllColumnValues()
        {
            if (_dataResult == null)
                return new Dictionary<string, List<double>>();

            var merged = new Dictionary<string, List<double>>();

            Dictionary<string, List<double>>[] sources = {
                _dataResult.TrainColumnValues,
                _dataResult.ValidationColumnValues,
                _dataResult.TestColumnValues
            };

            foreach (var source in sources)
            {
                foreach (var kvp in source)
                {
                    // Builds a new list per column key, appending values in Train, Validation,
                    // Test order. For example, Train [1,2] and Test [5] give [1,2,5]. A column
                    // found in only some splits gets only those values.
                    if (!merged.TryGetValue(kvp.Key, out var values))
                    {
                        values = new List<double>();
                        merged[kvp.Key] = values;
                    }
                    values.AddRange(kvp.Value);
                }
            }

            return merged;
        }

        /// <summary>
        /// データをクリア
        /// </summary>
        public void Clear()
        {
            // Resets the published properties and the stored state, so a later CreateDataTable
            // shows nothing until SetData runs again.
            DataTable = null;
            DisplayedRowCount = 0;
            _dataResult = null;
            _featureColumnOrder = null;
        }

        /// <summary>
        /// 表示最大行数
        /// </summary>
        public int MaxDisplayRows { get; set; } = 1000;
    }
}
