/*
 * Stores trained models under one root folder, with one subfolder per model name that holds either
 * an ML.NET model.zip or a torchsharp folder, plus a metadata.json written through a temp file and
 * then replaced. Save, metadata update and delete each take a per-name semaphore from _modelLocks
 * and then the shared ModelReferenceMutationGate, release both in finally, and raise ModelsChanged
 * only after that and only if something was written or deleted. Loading, listing and the
 * TorchSharp check take no gate and read metadata.json directly. SaveModelAutoAsync sends
 * ISerializableTransformer models down the TorchSharp save path and all others down the ML.NET
 * path. TorchSharp loading goes through an injected loader, or through a fallback that throws when
 * none is given.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML;
using Nordatra.Diagnostics;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training
{
    /// <summary>
    /// モデル保存サービスの実装。
    ///
    /// 保存形式:
    /// モデル名/
    ///   ├── model.zip     (MLモデル本体)
    ///   └── metadata.json (メタデータ)
    /// </summary>
    public class ModelStorageService : IModelStorageService
    {
        /// <summary>
        /// Root folder under which each model gets a subfolder named after it; it is set once in
        /// the constructor and never reassigned.
        /// </summary>
        private readonly string _modelsDirectory;
        /// <summary>
        /// Every serialize and deserialize of SavedModelInfo uses this one instance, so
        /// metadata.json is written and read with the same camelCase names; reading with other
        /// options would leave case-mismatched properties at their defaults, since System.Text.Json
        /// matches names case-sensitively by default.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Used only by LoadTorchSharpModelAsync; it is never null after construction because the
        /// constructor substitutes NoOpTorchSharpModelLoader.
        /// </summary>
        private readonly ITorchSharpModelLoader _torchSharpLoader;

        /// <summary>
        /// Returns the single semaphore for a model name, creating it on first use; because
        /// _modelLocks compares keys case-insensitively, "ModelA" and "modela" share one gate.
        /// Entries are never removed, so the dictionary keeps one semaphore for every name ever
        /// locked.
        /// </summary>
        private SemaphoreSlim GetModelLock(string modelName)
        {
            return _modelLocks.GetOrAdd(modelName, _ => new SemaphoreSlim(1, 1));
        }

        // モデル名ごとの排他ロック (保存/更新/削除の競合を防ぐ)。
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _modelLocks = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// このスレッドで最後の <see cref="GetAllSavedModels"/> が読込に失敗したモデル名の一覧。
        /// </summary>
        private readonly ThreadLocal<IReadOnlyList<string>> _lastFailedModelNames = new(() => Array.Empty<string>());

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="torchSharpLoader">TorchSharpモデルローダー</param>
        /// <param name="modelsDirectoryOverride">
        /// モデル保存ディレクトリのオーバーライド。
        /// null または空文字の場合は従来通り <c>{MyDocuments}\GalreMex\models</c> を使用する。
        /// 本注入で渡されるパスはフォルダ全体のパス
        /// (実装内部で <c>_modelsDirectory</c> にそのまま格納される) を想定する。
        /// </param>
        public ModelStorageService(
            ITorchSharpModelLoader? torchSharpLoader = null,
            string? modelsDirectoryOverride = null)
        {
            // オーバーライド注入があれば優先、なければ従来の MyDocuments 配下。
            if (!string.IsNullOrWhiteSpace(modelsDirectoryOverride))
            {
                // The override is stored exactly as given, with no normalization and no folder
                // creation here; the root is created only later, when Directory.CreateDirectory
                // makes the first model subfolder along with its missing parents.
                _modelsDirectory = modelsDirectoryOverride;
            }
            else
            {
                // Reached when the override is null, empty or whitespace only.
                var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                _modelsDirectory = Path.Combine(documentsPath, "GalreMex", "models");
            }

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // A loader that throws keeps _torchSharpLoader non-null, so the ML.NET save and load
            // paths work without any TorchSharp registration, and only TorchSharp loading fails;
            // its NotSupportedException is thrown inside the try and becomes a Result.Failure.
            _torchSharpLoader = torchSharpLoader ?? new NoOpTorchSharpModelLoader();
        }

        /// <summary>
        /// モデル保存・削除完了後の通知。
        /// </summary>
        public event EventHandler? ModelsChanged;

        /// <summary>
        /// Called only from finally blocks after both gates are released, so a handler can call
        /// back into save, update or delete without waiting on a non-reentrant gate that this call
        /// still holds. A handler exception is logged and swallowed so that a completed write is
        /// not reported as failed, but it stops any later subscribers from being called.
        /// </summary>
        private void RaiseModelsChanged()
        {
            try
            {
                ModelsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[ModelStorageService] ModelsChanged 購読者で例外が発生しました (保存/削除自体は成功)");
            }
        }

        /// <summary>
        /// The GUID suffix gives each writer its own temp name, so concurrent writers never share
        /// one.
        /// </summary>
        private static async Task WriteMetadataAtomicAsync(string metadataPath, string json)
        {
            // 一時ファイル + アトミック置換で metadata.json の書込途中の読取を防ぐ。
            // 失敗時は finally で一時ファイルを削除し、例外は呼出元へ伝播する。
            string tempPath = $"{metadataPath}.tmp.{Guid.NewGuid():N}";
            try
            {
                await File.WriteAllTextAsync(tempPath, json);
                // Because the temp file sits next to the target, the move stays on one volume,
                // where it is a rename rather than a copy.
                File.Move(tempPath, metadataPath, overwrite: true);
            }
            finally
            {
                // This is true only after a failed write or move, because a successful Move leaves
                // nothing at tempPath. A failed cleanup is only logged, so it never replaces the
                // exception that is propagating.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch (Exception cleanupEx) { Serilog.Log.Warning(cleanupEx, "[ModelStorageService] 一時ファイルの削除に失敗しました: {TempPath}", tempPath); }
                }
            }
        }

        /// <summary>
        /// モデル保存ディレクトリのパスを取得
        /// </summary>
        public string GetModelsDirectory() => _modelsDirectory;

        /// <summary>
        /// MLモデルを保存
        /// </summary>
        /// <param name="mlContext">MLContext</param>
        /// <param name="model">学習済みモデル</param>
        /// <param name="schema">データスキーマ</param>
        /// <param name="info">モデル情報</param>
        /// <returns>保存結果</returns>
        public async Task<Result> SaveModelAsync(
            MLContext mlContext,
            ITransformer model,
            DataViewSchema schema,
            SavedModelInfo info)
        {
            // These checks throw instead of returning Result.Failure because they run before the
            // try that turns exceptions into failures.
            ArgumentNullException.ThrowIfNull(mlContext);
            ArgumentNullException.ThrowIfNull(model);
            ArgumentNullException.ThrowIfNull(info);
            if (string.IsNullOrWhiteSpace(info.Name))
                throw new ArgumentException($"{nameof(info.Name)} は空にできません。", nameof(info));

            // The per-name gate is taken first and the shared ModelReferenceMutationGate second;
            // every other mutating method uses the same order, so two mutators can never each hold
            // one gate while waiting for the other.
            var gate = GetModelLock(info.Name);
            await gate.WaitAsync();
            await ModelReferenceMutationGate.Instance.WaitAsync();
            // Set only after both files are written, so a duplicate name or a failed save raises
            // no event.
            bool shouldRaiseModelsChanged = false;
            // Declared outside the try so the catch can log whichever paths were resolved before
            // the failure, with a placeholder for the rest.
            string? modelPath = null;
            string? metadataPath = null;
            try
            {
                var modelDirectory = Path.Combine(_modelsDirectory, info.Name);

                // 重複チェック
                if (Directory.Exists(modelDirectory))
                {
                    // Any existing folder counts as taken, even an empty or incomplete one. The
                    // check and the CreateDirectory below both run under this name's gate, so two
                    // concurrent saves of one name, even with different letter case, cannot both
                    // get past it.
                    return Result.Failure($"モデル '{info.Name}' は既に存在します");
                }

                modelPath = Path.Combine(modelDirectory, "model.zip");
                metadataPath = Path.Combine(modelDirectory, "metadata.json");

                // ディレクトリを作成
                Directory.CreateDirectory(modelDirectory);

                // モデル本体を保存
                // ML.NET Model.Save は同期 I/O のため Task.Run で外出しして await する。
                info.ModelFilePath = modelPath;
                // Paths and timestamp are set on the caller's object before anything is written so
                // that they end up in the serialized metadata; the caller's object keeps these
                // values even if the save fails later.
                info.MetadataFilePath = metadataPath;
                // Local time; GetAllSavedModels sorts newest first by this value.
                info.CreatedAt = DateTime.Now;

                // model.zip is written before metadata.json, so a failure in between leaves a
                // folder with a model but no metadata. GetAllSavedModels reports such a folder in
                // LastFailedModelNames, and LoadModelAsync reports it as incomplete.
                await Task.Run(() => mlContext.Model.Save(model, schema, modelPath));

                // メタデータをJSONで保存
                // 一時ファイル + Move のアトミック書込にする。
                var metadataJson = JsonSerializer.Serialize(info, _jsonOptions);
                await WriteMetadataAtomicAsync(metadataPath, metadataJson);
                shouldRaiseModelsChanged = true;

                return Result.Success();
            }
            catch (Exception ex)
            {
                // The file paths go through MaskFilePath before logging, and the placeholder text
                // is logged for any path not resolved yet.
                Serilog.Log.Error(ex,
                    "[ModelStorageService] モデル保存中にエラーが発生しました: {ModelName}, ModelPath={ModelPath}, MetadataPath={MetadataPath}",
                    info.Name, SentryPiiMasker.MaskFilePath(modelPath ?? "(not resolved)"), SentryPiiMasker.MaskFilePath(metadataPath ?? "(not resolved)"));
                // Every exception after the argument checks, including I/O and serialization
                // errors, comes back as a failed Result carrying the exception message, so callers
                // check the Result instead of catching.
                return Result.Failure($"モデル保存中にエラーが発生しました: {ex.Message}");
            }
            finally
            {
                // Released in the order of acquisition, matching the other single-model mutating
                // methods.
                gate.Release();
                ModelReferenceMutationGate.Instance.Release();
                if (shouldRaiseModelsChanged)
                    RaiseModelsChanged();
            }
        }

        /// <summary>
        /// MLモデルを読み込み
        /// </summary>
        /// <param name="mlContext">MLContext</param>
        /// <param name="modelName">読み込むモデルの名前</param>
        /// <returns>読み込んだモデルと情報を含む結果</returns>
        public async Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadModelAsync(
            MLContext mlContext,
            string modelName)
        {
            string? modelPath = null;
            string? metadataPath = null;
            try
            {
                // No gate is taken here. A concurrent metadata update cannot expose a partly
                // written metadata.json because of the atomic replace, but a concurrent delete can
                // still show up as an I/O exception that the catch turns into a failure.
                var modelDirectory = Path.Combine(_modelsDirectory, modelName);

                if (!Directory.Exists(modelDirectory))
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure($"モデル '{modelName}' が見つかりません");
                }

                modelPath = Path.Combine(modelDirectory, "model.zip");
                metadataPath = Path.Combine(modelDirectory, "metadata.json");

                // Both files must exist. A TorchSharp model has a torchsharp folder instead of
                // model.zip, so it fails this check; LoadTorchSharpModelAsync is the load path for
                // that format.
                if (!File.Exists(modelPath) || !File.Exists(metadataPath))
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure($"モデルファイルが不完全です: {modelName}");
                }

                // メタデータを読み込み
                var metadataJson = await File.ReadAllTextAsync(metadataPath);
                // Deserialize returns null only when the file holds the JSON literal null;
                // malformed JSON throws and ends in the catch.
                var info = JsonSerializer.Deserialize<SavedModelInfo>(metadataJson, _jsonOptions);

                // Metadata is read and checked before the model, so bad metadata fails without the
                // cost of loading model.zip.
                if (info == null)
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure("メタデータの読み込みに失敗しました");
                }

                // モデル本体を読み込み
                // ML.NET Model.Load は同期 I/O。UI を占有しないよう Task.Run で外出し。
                ITransformer model = await Task.Run(() => mlContext.Model.Load(modelPath, out _));

                // The metadata is returned exactly as read from disk, alongside the loaded
                // transformer.
                return Result<(ITransformer, SavedModelInfo)>.Success((model, info));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[ModelStorageService] モデル読み込み中にエラーが発生しました: {ModelName}, ModelPath={ModelPath}, MetadataPath={MetadataPath}",
                    modelName, SentryPiiMasker.MaskFilePath(modelPath ?? "(not resolved)"), SentryPiiMasker.MaskFilePath(metadataPath ?? "(not resolved)"));
                return Result<(ITransformer, SavedModelInfo)>.Failure($"モデル読み込み中にエラーが発生しました: {ex.Message}");
            }
        }

        /// <summary>
        /// このスレッドで直近の一覧取得がスキップしたモデル名を返す。
        /// </summary>
        public IReadOnlyList<string> LastFailedModelNames => _lastFailedModelNames.Value ?? Array.Empty<string>();

        /// <summary>
        /// 保存されているすべてのモデルを取得
        /// </summary>
        /// <returns>保存済みモデル情報のリスト</returns>
        public IReadOnlyList<SavedModelInfo> GetAllSavedModels()
        {
            // Scans each direct subfolder of the root and takes no gate. A folder whose
            // metadata.json is missing, unreadable, malformed or holds null is skipped, and its
            // folder name is recorded for this thread in _lastFailedModelNames. That list is
            // replaced on every call, so LastFailedModelNames reflects only the latest call made
            // on the same thread.
            var models = new List<SavedModelInfo>();
            var failedModelNames = new List<string>();

            // models 親フォルダ自体が未作成のときは空リストを返す。
            // Directory.Exists を先に呼ぶと間に削除が起きうるため、例外型で分岐する。
            string[] modelDirs;
            try
            {
                // A missing root means nothing has been saved yet, so it yields an empty list with
                // no failures. Other exceptions, such as access denied, are not caught here and
                // reach the caller.
                modelDirs = Directory.GetDirectories(_modelsDirectory);
            }
            catch (DirectoryNotFoundException)
            {
                // This is reset even on the early return, so a failure list left by an earlier
                // call on this thread is not reported again.
                _lastFailedModelNames.Value = failedModelNames;
                return models;
            }

            foreach (var modelDir in modelDirs)
            {
                var metadataPath = Path.Combine(modelDir, "metadata.json");

                if (File.Exists(metadataPath))
                {
                    try
                    {
                        // Only metadata.json is read. model.zip or the torchsharp folder is not
                        // checked, so a listed model can still fail to load.
                        var json = File.ReadAllText(metadataPath);
                        var info = JsonSerializer.Deserialize<SavedModelInfo>(json, _jsonOptions);
                        if (info != null)
                        {
                            models.Add(info);
                        }
                        else
                        {
                            // The folder name identifies the failure, because there is no parsed
                            // metadata to take a Name from.
                            failedModelNames.Add(Path.GetFileName(modelDir));
                        }
                    }
                    catch (Exception ex)
                    {
                        // 読み込みに失敗したモデルはスキップ
                        Serilog.Log.Warning(ex, "[ModelStorageService] モデルメタデータ読み込み失敗、スキップ: {ModelDir}", modelDir);
                        // A read or parse exception is logged and recorded the same way as null
                        // metadata, and the scan moves on to the next folder.
                        failedModelNames.Add(Path.GetFileName(modelDir));
                    }
                }
                else
                {
                    Serilog.Log.Warning("[ModelStorageService] モデルメタデータが存在しないためスキップ: {ModelDir}", modelDir);
                    // A folder without metadata.json, for example one left after a save failed
                    // before the metadata write, is reported here.
                    failedModelNames.Add(Path.GetFileName(modelDir));
                }
            }

            _lastFailedModelNames.Value = failedModelNames;
            // Sorted by CreatedAt, newest first: models saved at 09:00 and 10:30 on the same day
            // come back with the 10:30 one first. Failed folders appear only in
            // LastFailedModelNames, never in this list.
            return models.OrderByDescending(m => m.CreatedAt).ToList();
        }

        /// <summary>
        /// 指定したモデルのメタデータを上書き更新。
        /// </summary>
        public async Task<Result> UpdateModelMetadataAsync(SavedModelInfo info)
        {
            // Same argument checks as SaveModelAsync, and they are also thrown before any gate is
            // taken.
            ArgumentNullException.ThrowIfNull(info);
            if (string.IsNullOrWhiteSpace(info.Name))
                throw new ArgumentException($"{nameof(info.Name)} は空にできません。", nameof(info));

            // Same gate order as the save and delete methods.
            var gate = GetModelLock(info.Name);
            await gate.WaitAsync();
            await ModelReferenceMutationGate.Instance.WaitAsync();
            bool shouldRaiseModelsChanged = false;
            string? metadataPath = null;
            try
            {
                var modelDirectory = Path.Combine(_modelsDirectory, info.Name);

                // An update never creates a model: the folder and metadata.json must both already
                // exist, otherwise a Failure is returned and nothing is written.
                if (!Directory.Exists(modelDirectory))
                {
                    return Result.Failure($"モデル '{info.Name}' が見つかりません");
                }

                metadataPath = Path.Combine(modelDirectory, "metadata.json");
                if (!File.Exists(metadataPath))
                {
                    return Result.Failure($"モデル '{info.Name}' のメタデータが見つかりません");
                }

                // Only MetadataFilePath is refreshed from the current root. ModelFilePath,
                // CreatedAt and every other field are written exactly as the caller supplies them,
                // so a partly filled object replaces the stored values with its own.
                info.MetadataFilePath = metadataPath;
                var metadataJson = JsonSerializer.Serialize(info, _jsonOptions);
                // 保存時と同じく一時ファイル + Move のアトミック書込にする。
                await WriteMetadataAtomicAsync(metadataPath, metadataJson);
                // The event is raised only after the new metadata has replaced the old file.
                shouldRaiseModelsChanged = true;
                return Result.Success();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[ModelStorageService] モデルメタデータ更新中にエラーが発生しました: {ModelName}, MetadataPath={MetadataPath}",
                    info.Name, SentryPiiMasker.MaskFilePath(metadataPath ?? "(not resolved)"));
                return Result.Failure($"モデルメタデータ更新中にエラーが発生しました: {ex.Message}");
            }
            finally
            {
                gate.Release();
                ModelReferenceMutationGate.Instance.Release();
                if (shouldRaiseModelsChanged)
                    RaiseModelsChanged();
            }
        }

        /// <summary>
        /// 保存されているモデルを削除
        /// </summary>
        /// <param name="modelName">削除するモデルの名前</param>
        /// <returns>削除結果</returns>
        public async Task<Result> DeleteModelAsync(string modelName)
        {
            // Passes one name to the batch path. Removing duplicates from a single name still
            // leaves exactly one entry, so the batch returns exactly one result and [0] is its
            // outcome.
            return (await DeleteModelsAsync(new[] { modelName }))[0].Result;
        }

        /// <summary>
        /// 複数モデルを一つの削除ロック境界で削除。
        /// </summary>
        public async Task<IReadOnlyList<DeletionItemResult>> DeleteModelsAsync(
            IReadOnlyCollection<string> modelNames)
        {
            ArgumentNullException.ThrowIfNull(modelNames);

            // Duplicates are removed case-insensitively and the first spelling is kept, so "A" and
            // "a" give one result. The results follow this de-duplicated input order, not the
            // sorted lock order.
            var names = modelNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // An empty input returns an empty list without taking any gate or raising
            // ModelsChanged.
            if (names.Length == 0)
            {
                return Array.Empty<DeletionItemResult>();
            }

            // デッドロック回避のため、名前で順序をソートして取得
            var orderedNames = names
                .Where(IsSafeDeletionName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // One gate for each safe name, in sorted order, so two batches that share names wait
            // on them in the same order. Names that differ only in case were merged above, so no
            // gate appears twice; a repeated gate would make the second WaitAsync wait forever.
            // Unsafe names get no gate and are only reported in the loop below.
            var gates = orderedNames.Select(GetModelLock).ToArray();
            // Counts the gates actually taken, so finally releases exactly those.
            var acquired = 0;
            var referenceGateHeld = false;
            bool shouldRaiseModelsChanged = false;
            try
            {
                foreach (var gate in gates)
                {
                    await gate.WaitAsync();
                    acquired++;
                }
                // The shared gate is taken after all per-name gates, the same order the
                // single-model methods use.
                await ModelReferenceMutationGate.Instance.WaitAsync();
                referenceGateHeld = true;

                var results = new List<DeletionItemResult>(names.Length);
                // Walks the de-duplicated input order, so each result lines up with the caller's
                // names once duplicates are removed.
                foreach (var name in names)
                {
                    // Unsafe names are reported here without touching the file system.
                    if (!IsSafeDeletionName(name))
                    {
                        results.Add(new(name, Result.Failure("モデル名が指定されていないか、無効な名前です。")));
                        continue;
                    }

                    string? modelDirectory = null;
                    try
                    {
                        // The full path's parent must be exactly the root, so a name that would
                        // resolve outside the root or into a nested folder is refused before
                        // anything is deleted. For example, root C:\m and name "x" give C:\m\x,
                        // whose parent C:\m matches.
                        modelDirectory = Path.GetFullPath(Path.Combine(_modelsDirectory, name));
                        // Trimming a trailing separator lets a root given as C:\m\ still equal
                        // GetDirectoryName's result C:\m, which has no trailing separator.
                        var rootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_modelsDirectory));
                        // The comparison ignores letter case.
                        if (!string.Equals(Path.GetDirectoryName(modelDirectory), rootDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            results.Add(new(name, Result.Failure("モデルの保存先以外は削除できません。")));
                            continue;
                        }
                        if (!Directory.Exists(modelDirectory))
                        {
                            results.Add(new(name, Result.Failure($"モデル '{name}' が見つかりません")));
                            continue;
                        }

                        // The recursive delete runs on the thread pool. If it fails partway, some
                        // files may already be gone; the failure is reported for this name only,
                        // and the loop continues with the next one.
                        await Task.Run(() => Directory.Delete(modelDirectory, true));
                        results.Add(new(name, Result.Success()));
                        // A single successful delete is enough to raise ModelsChanged once, after
                        // all gates are released.
                        shouldRaiseModelsChanged = true;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex,
                            "[ModelStorageService] モデル削除中にエラーが発生しました: {ModelName}, ModelDirectory={ModelDirectory}, ModelsRootDirectory={ModelsRootDirectory}",
                            name, SentryPiiMasker.MaskFilePath(modelDirectory ?? "(not resolved)"), SentryPiiMasker.MaskFilePath(_modelsDirectory));
                        // The user-facing message comes from UserErrorGuidance.File rather than
                        // from the raw exception message used by the save and load paths.
                        results.Add(new(name, Result.Failure(
                            UserErrorGuidance.File(ex, "モデルを削除できませんでした。"))));
                    }
                }
                return results;
            }
            finally
            {
                // デッドロック回避のため、取得時とは逆順で解放
                if (referenceGateHeld)
                    ModelReferenceMutationGate.Instance.Release();
                for (int i = acquired - 1; i >= 0; i--)
                {
                    gates[i].Release();
                }
                if (shouldRaiseModelsChanged)
                    RaiseModelsChanged();
            }
        }

        /// <summary>
        /// Accepts only a plain single folder name. It rejects null, empty or whitespace; "." and
        /// ".."; names ending in a dot or space, which Windows path handling trims into a different
        /// name; any invalid file-name character; and anything Path.GetFileName would shorten. For
        /// example, "a/b" fails and "run1" passes.
        /// </summary>
        private static bool IsSafeDeletionName(string name) =>
            !string.IsNullOrWhiteSpace(name)
            && name != "."
            && name != ".."
            && !name.EndsWith('.')
            && !name.EndsWith(' ')
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);

        /// <summary>
        /// モデル名が利用可能かどうか確認
        /// </summary>
        /// <param name="modelName">確認するモデル名</param>
        /// <returns>利用可能ならtrue</returns>
        public bool IsModelNameAvailable(string modelName)
        {
            // Returns false for empty names and invalid characters. After that, a name counts as
            // free only if no folder of that name exists. The answer can be out of date by the
            // time a save runs, which is why the save methods repeat the existence check under
            // their gate.
            if (string.IsNullOrWhiteSpace(modelName))
                return false;

            // ファイル名として不正な文字をチェック
            var invalidChars = Path.GetInvalidFileNameChars();
            if (modelName.Any(c => invalidChars.Contains(c)))
                return false;

            var modelDirectory = Path.Combine(_modelsDirectory, modelName);
            return !Directory.Exists(modelDirectory);
        }

        /// <summary>
        /// 重複しないモデル名を自動生成
        /// </summary>
        /// <param name="baseName">基本名</param>
        /// <returns>生成されたモデル名</returns>
        public string GenerateModelName(string baseName)
        {
            // Invariant culture keeps the digits the same whatever the user's locale. A base of
            // "clf" gives "clf_", then the date digits, an underscore and the time digits.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var proposedName = $"{baseName}_{timestamp}";

            if (!IsModelNameAvailable(proposedName))
            {
                int suffix = 1;
                // Tries suffixes from 1 upward and takes the first free one: if X and X_1 both
                // exist, the result is X_2. The name is only checked, not reserved, so a
                // concurrent save can take it first, and the later save then gets an "already
                // exists" failure.
                while (!IsModelNameAvailable($"{proposedName}_{suffix}"))
                {
                    suffix++;
                }
                proposedName = $"{proposedName}_{suffix}";
            }

            return proposedName;
        }

        /// <summary>
        /// TorchSharpモデルを保存（ISerializableTransformer対応）
        /// </summary>
        /// <param name="transformer">TorchSharpトレーナーから作成されたISerializableTransformer</param>
        /// <param name="info">モデル情報</param>
        /// <returns>保存結果</returns>
        private async Task<Result> SaveSerializableTransformerAsync(
            ISerializableTransformer transformer,
            SavedModelInfo info,
            TransformationStats? transformationStats = null)
        {
            // Follows the same argument checks, gate order, duplicate check and event rules as
            // SaveModelAsync, but the transformer writes its own files into a torchsharp
            // subfolder.
            ArgumentNullException.ThrowIfNull(info);
            if (string.IsNullOrWhiteSpace(info.Name))
                throw new ArgumentException($"{nameof(info.Name)} は空にできません。", nameof(info));

            var gate = GetModelLock(info.Name);
            await gate.WaitAsync();
            await ModelReferenceMutationGate.Instance.WaitAsync();
            bool shouldRaiseModelsChanged = false;
            string? torchsharpDirectory = null;
            string? metadataPath = null;
            try
            {
                var modelDirectory = Path.Combine(_modelsDirectory, info.Name);

                // 重複チェック
                if (Directory.Exists(modelDirectory))
                {
                    return Result.Failure($"モデル '{info.Name}' は既に存在します");
                }

                // The transformer's SaveAsync receives this folder path and is given the same
                // stats that are stored in the metadata below.
                torchsharpDirectory = Path.Combine(modelDirectory, "torchsharp");
                metadataPath = Path.Combine(modelDirectory, "metadata.json");

                // ディレクトリを作成
                Directory.CreateDirectory(modelDirectory);

                // TorchSharpモデルを保存
                await transformer.SaveAsync(torchsharpDirectory, transformationStats);

                // メタデータを作成
                info.Backend = "TorchSharp";
                // The metadata fields are filled only after transformer.SaveAsync succeeds. The
                // Backend string set just above must stay identical to the one
                // LoadTorchSharpModelAsync and IsTorchSharpModel compare against.
                info.TorchSharpModelDirectory = torchsharpDirectory;
                // The HasEmbedding flag in this metadata is the first thing
                // LoadTorchSharpModelAsync checks when it picks the embedding loader.
                info.TorchSharpMetadata = transformer.CreateMetadata();
                info.TransformationStats = transformationStats;
                info.MetadataFilePath = metadataPath;

                // 後方互換性のためModelFilePathも設定
                info.ModelFilePath = torchsharpDirectory;
                // Local time, as in SaveModelAsync, so both kinds of model sort together in
                // GetAllSavedModels.
                info.CreatedAt = DateTime.Now;

                // メタデータをJSONで保存
                // 一時ファイル + アトミック置換書込で、書込途中の読取を防止する。
                var metadataJson = JsonSerializer.Serialize(info, _jsonOptions);
                await WriteMetadataAtomicAsync(metadataPath, metadataJson);
                shouldRaiseModelsChanged = true;

                return Result.Success();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[ModelStorageService] ISerializableTransformer モデル保存中にエラーが発生しました: {ModelName}, ModelPath={ModelPath}, MetadataPath={MetadataPath}",
                    info.Name, SentryPiiMasker.MaskFilePath(torchsharpDirectory ?? "(not resolved)"), SentryPiiMasker.MaskFilePath(metadataPath ?? "(not resolved)"));
                return Result.Failure($"モデル保存中にエラーが発生しました: {ex.Message}");
            }
            finally
            {
                gate.Release();
                ModelReferenceMutationGate.Instance.Release();
                if (shouldRaiseModelsChanged)
                    RaiseModelsChanged();
            }
        }

        /// <summary>
        /// TorchSharpモデルを読み込み
        /// </summary>
        /// <param name="modelName">読み込むモデルの名前</param>
        /// <returns>読み込んだモデルと情報を含む結果</returns>
        public async Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadTorchSharpModelAsync(
            string modelName)
        {
            string? torchsharpDirectory = null;
            string? metadataPath = null;
            try
            {
                // Like LoadModelAsync, this takes no gate. Only metadata.json is required up
                // front; the contents of the torchsharp folder are left for the loader to judge.
                var modelDirectory = Path.Combine(_modelsDirectory, modelName);

                if (!Directory.Exists(modelDirectory))
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure($"モデル '{modelName}' が見つかりません");
                }

                metadataPath = Path.Combine(modelDirectory, "metadata.json");
                torchsharpDirectory = Path.Combine(modelDirectory, "torchsharp");

                if (!File.Exists(metadataPath))
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure(
                        $"メタデータファイルが見つかりません: {modelName}");
                }

                // メタデータを読み込み
                var metadataJson = await File.ReadAllTextAsync(metadataPath);
                var info = JsonSerializer.Deserialize<SavedModelInfo>(metadataJson, _jsonOptions);

                if (info == null)
                {
                    return Result<(ITransformer, SavedModelInfo)>.Failure("メタデータの読み込みに失敗しました");
                }

                // TorchSharpモデルであることを確認
                if (info.Backend != "TorchSharp")
                {
                    // ML.NET models are rejected here, and so is metadata with no Backend value,
                    // since null does not equal "TorchSharp".
                    return Result<(ITransformer, SavedModelInfo)>.Failure(
                        $"モデル '{modelName}' はTorchSharpモデルではありません");
                }

                ITransformer model;

                // Embedding有無はメタデータ or Loader判定
                bool hasEmbedding = info.TorchSharpMetadata?.HasEmbedding == true ||
                                   _torchSharpLoader.HasEmbedding(torchsharpDirectory);

                // The embedding loader is chosen when the stored metadata says so; otherwise the
                // loader inspects the folder, so metadata without TorchSharpMetadata still takes
                // the right path. Because || short-circuits, the folder is inspected only when the
                // metadata does not already say true.
                if (hasEmbedding)
                {
                    // Embeddingモデルとして読み込み
                    model = await _torchSharpLoader.LoadWithEmbeddingAsync(torchsharpDirectory);
                }
                else
                {
                    // 標準モデルとして読み込み
                    model = await _torchSharpLoader.LoadAsync(torchsharpDirectory);
                }

                // StandardScaler統計量がメタデータに無い場合はディレクトリから読み込み
                if (info.TransformationStats == null)
                {
                    // Stats are read from the folder only when the metadata lacks them. The result
                    // goes into the returned object and is not written back to metadata.json.
                    info.TransformationStats = _torchSharpLoader.LoadTransformationStats(torchsharpDirectory);
                }

                return Result<(ITransformer, SavedModelInfo)>.Success((model, info));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[ModelStorageService] TorchSharpモデル読み込み中にエラーが発生しました: {ModelName}, ModelPath={ModelPath}, MetadataPath={MetadataPath}",
                    modelName, SentryPiiMasker.MaskFilePath(torchsharpDirectory ?? "(not resolved)"), SentryPiiMasker.MaskFilePath(metadataPath ?? "(not resolved)"));
                return Result<(ITransformer, SavedModelInfo)>.Failure(
                    $"TorchSharpモデル読み込み中にエラーが発生しました: {ex.Message}");
            }
        }

        /// <summary>
        /// 指定されたモデルがTorchSharpモデルかどうかを判定
        /// </summary>
        /// <param name="modelName">モデル名</param>
        /// <returns>TorchSharpモデルの場合はtrue</returns>
        public bool IsTorchSharpModel(string modelName)
        {
            // Returns false for missing, unreadable, malformed or null metadata as well as for a
            // different backend, so false does not prove the model is an ML.NET one.
            var modelDirectory = Path.Combine(_modelsDirectory, modelName);
            var metadataPath = Path.Combine(modelDirectory, "metadata.json");

            if (!File.Exists(metadataPath))
            {
                return false;
            }

            try
            {
                var json = File.ReadAllText(metadataPath);
                var info = JsonSerializer.Deserialize<SavedModelInfo>(json, _jsonOptions);
                return info?.Backend == "TorchSharp";
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex,
                    "[ModelStorageService] TorchSharpモデル判定失敗: {ModelName}, MetadataPath={MetadataPath}",
                    modelName, SentryPiiMasker.MaskFilePath(metadataPath));
                return false;
            }
        }

        #region ISerializableTransformer対応

        /// <summary>
        /// 自動判定して適切な方法でモデルを保存（ISerializableTransformer対応）
        /// </summary>
        /// <param name="mlContext">MLContext</param>
        /// <param name="model">学習済みモデル</param>
        /// <param name="schema">データスキーマ</param>
        /// <param name="info">モデル情報</param>
        /// <returns>保存結果</returns>
        public async Task<Result> SaveModelAutoAsync(
            MLContext mlContext,
            ITransformer model,
            DataViewSchema schema,
            SavedModelInfo info,
            TransformationStats? transformationStats = null)
        {
            // ISerializableTransformerの場合はTorchSharp形式で保存
            if (model is ISerializableTransformer serializableTransformer)
            {
                // The type test alone decides the format: an ISerializableTransformer is saved as
                // TorchSharp, and mlContext and schema are not used on that path.
                return await SaveSerializableTransformerAsync(serializableTransformer, info, transformationStats);
            }

            // それ以外はML.NET形式で保存
            info.TransformationStats = transformationStats;
            // On the ML.NET path the stats are set on the metadata before saving, so they are kept
            // only in metadata.json.
            return await SaveModelAsync(mlContext, model, schema, info);
        }

        #endregion

        /// <summary>
        /// ITorchSharpModelLoader が未登録の場合のフォールバック実装。
        /// </summary>
        private sealed class NoOpTorchSharpModelLoader : ITorchSharpModelLoader
        {
            /// <summary>
            /// Every member throws NotSupportedException with this one message, so whichever loader
            /// call runs first reports it.
            /// </summary>
            private const string Msg = "ITorchSharpModelLoader が DI に登録されていません。App.xaml.cs で AddTorchSharpTrainers() を呼んでください。";

            public bool HasEmbedding(string modelDirectory) => throw new NotSupportedException(Msg);
            public Task<ITransformer> LoadAsync(string modelDirectory) => throw new NotSupportedException(Msg);
            public Task<ITransformer> LoadWithEmbeddingAsync(string modelDirectory) => throw new NotSupportedException(Msg);
            public TransformationStats? LoadTransformationStats(string modelDirectory) => throw new NotSupportedException(Msg);
        }
    }
}
