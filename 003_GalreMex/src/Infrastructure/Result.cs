using System;

namespace GalreMex.Infrastructure
{
    /// <summary>
    /// 操作の成功/失敗を表す結果型（Result Pattern）
    /// 成功時は値を持ち、失敗時はエラーメッセージと例外を返します
    /// </summary>
    /// <typeparam name="T">成功時の値の型</typeparam>
    public readonly record struct Result<T>
    {
        /// <summary>
        /// Holds default when the result is a failure; Value guards against reading it.
        /// </summary>
        private readonly T _value;
        private readonly string? _errorMessage;
        private readonly Exception? _exception;

        /// <summary>
        /// 操作が成功したかどうか
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// 操作が失敗したかどうか
        /// </summary>
        public bool IsFailure => !IsSuccess;

        /// <summary>
        /// 成功時の値を取得します
        /// </summary>
        /// <exception cref="InvalidOperationException">失敗時にアクセスした場合</exception>
        public T Value
        {
            get
            {
                // Reading Value on a failure throws, and the message carries the stored error
                // text.
                if (!IsSuccess)
                    throw new InvalidOperationException($"Cannot access Value on failed Result: {_errorMessage}");
                return _value;
            }
        }

        /// <summary>
        /// エラーメッセージを取得します（失敗時のみ有効）
        /// </summary>
        public string? ErrorMessage => _errorMessage;

        /// <summary>
        /// 発生した例外を取得します（失敗時のみ有効、省略可能）
        /// </summary>
        public Exception? Exception => _exception;

        private Result(T value)
        {
            IsSuccess = true;
            _value = value;
            _errorMessage = null;
            _exception = null;
        }

        private Result(string errorMessage, Exception? exception = null)
        {
            IsSuccess = false;
            // A failure never carries a value, so GetValueOrDefault returns its argument instead.
            _value = default!;
            _errorMessage = errorMessage;
            _exception = exception;
        }

        /// <summary>
        /// 成功結果を作成します
        /// </summary>
        /// <param name="value">成功時の値</param>
        /// <returns>成功したResult</returns>
        public static Result<T> Success(T value) => new(value);

        /// <summary>
        /// 失敗結果を作成します
        /// </summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <returns>失敗したResult</returns>
        public static Result<T> Failure(string errorMessage) => new(errorMessage);

        /// <summary>
        /// 失敗結果を作成します（例外付き）
        /// </summary>
        /// <param name="exception">発生した例外</param>
        /// <returns>失敗したResult</returns>
        public static Result<T> Failure(Exception exception) => new(exception.Message, exception);

        /// <summary>
        /// 失敗結果を作成します（エラーメッセージと例外付き）
        /// </summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <param name="exception">発生した例外</param>
        /// <returns>失敗したResult</returns>
        public static Result<T> Failure(string errorMessage, Exception exception) => new(errorMessage, exception);

        /// <summary>
        /// 値を取得します（失敗時はデフォルト値を返します）
        /// </summary>
        /// <param name="defaultValue">失敗時に返すデフォルト値</param>
        /// <returns>成功時は値、失敗時はデフォルト値</returns>
        public T GetValueOrDefault(T defaultValue = default!) => IsSuccess ? _value : defaultValue;

        /// <summary>
        /// 成功時に値を変換します
        /// </summary>
        /// <typeparam name="TNew">変換後の型</typeparam>
        /// <param name="mapper">変換関数</param>
        /// <returns>変換後のResult</returns>
        public Result<TNew> Map<TNew>(Func<T, TNew> mapper)
        {
            return IsSuccess
                ? Result<TNew>.Success(mapper(_value))
                : (_exception != null
                    ? Result<TNew>.Failure(_errorMessage!, _exception)
                    : Result<TNew>.Failure(_errorMessage!));
        }

        /// <summary>
        /// 結果に応じて処理を分岐させます
        /// </summary>
        /// <typeparam name="TResult">戻り値の型</typeparam>
        /// <param name="onSuccess">成功時に実行する処理</param>
        /// <param name="onFailure">失敗時に実行する処理</param>
        /// <returns>実行結果</returns>
        public TResult Match<TResult>(Func<T, TResult> onSuccess, Func<string, TResult> onFailure)
        {
            // The failure branch gets only the message; the exception is not passed.
            return IsSuccess ? onSuccess(_value) : onFailure(_errorMessage!);
        }

        /// <summary>
        /// 暗黙的に値をResult&lt;T&gt;に変換できるようにします
        /// </summary>
        public static implicit operator Result<T>(T value) => Success(value);
    }

    /// <summary>
    /// 操作の成功/失敗を表す結果型（Result Pattern）- 値を持たない版
    /// void返却のメソッドで成功/失敗を返す場合に使用します
    /// </summary>
    public readonly record struct Result
    {
        private readonly string? _errorMessage;
        private readonly Exception? _exception;

        /// <summary>
        /// 操作が成功したかどうか
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// 操作が失敗したかどうか
        /// </summary>
        public bool IsFailure => !IsSuccess;

        /// <summary>
        /// エラーメッセージを取得します（失敗時のみ有効）
        /// </summary>
        public string? ErrorMessage => _errorMessage;

        /// <summary>
        /// 発生した例外を取得します（失敗時のみ有効、省略可能）
        /// </summary>
        public Exception? Exception => _exception;

        /// <summary>
        /// default(Result) has IsSuccess false and a null message, so it counts as a failure with
        /// no message.
        /// </summary>
        private Result(bool success, string? errorMessage = null, Exception? exception = null)
        {
            IsSuccess = success;
            _errorMessage = errorMessage;
            _exception = exception;
        }

        /// <summary>
        /// 成功結果を作成します
        /// </summary>
        /// <returns>成功したResult</returns>
        public static Result Success() => new(true);

        /// <summary>
        /// 失敗結果を作成します
        /// </summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <returns>失敗したResult</returns>
        public static Result Failure(string errorMessage) => new(false, errorMessage);

        /// <summary>
        /// 失敗結果を作成します（例外付き）
        /// </summary>
        /// <param name="exception">発生した例外</param>
        /// <returns>失敗したResult</returns>
        public static Result Failure(Exception exception) => new(false, exception.Message, exception);

        /// <summary>
        /// 失敗結果を作成します（エラーメッセージと例外付き）
        /// </summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <param name="exception">発生した例外</param>
        /// <returns>失敗したResult</returns>
        public static Result Failure(string errorMessage, Exception exception) => new(false, errorMessage, exception);

        /// <summary>
        /// 結果に応じて処理を分岐させます
        /// </summary>
        /// <param name="onSuccess">成功時に実行する処理</param>
        /// <param name="onFailure">失敗時に実行する処理</param>
        public void Match(Action onSuccess, Action<string> onFailure)
        {
            if (IsSuccess)
                onSuccess();
            else
                onFailure(_errorMessage!);
        }
    }
}
