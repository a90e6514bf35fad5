/*
 * The constructor stores a copy of the given attempt IDs in an AsyncLocal and remembers the value
 * it replaced. Dispose restores that value once, so scopes nest when disposed in reverse order of
 * creation. IpatLog reads the innermost IDs, or an empty list outside any scope.
 */
using System.Diagnostics.CodeAnalysis;

namespace Nordatra.Ipat;

/// <summary>
/// 期限行為を伴う単一の IPAT 試行の発生源スコープを集約する。IPAT 操作本体の入口でのみ確立し、
/// ログへ相関情報(AttemptIds)を取り付ける単一集約点へ供給する。
/// </summary>
/// <remarks>
/// リトライ間で同じ試行識別子を維持する呼出し側は、独自に伝播手段を持たず、AsyncLocal ベースのこの機構に委ねる。
/// スコープは async/await 境界を越えて伝播し、論理操作の単位でネストできる。
/// </remarks>
public sealed class IpatOperationTrace : IDisposable
{
    private static readonly AsyncLocal<IReadOnlyList<string>?> Current = new();

    internal static IReadOnlyList<string> AttemptIds => Current.Value ?? Array.Empty<string>();

    /// <param name="attemptIds">集約対象の試行識別子。外側のスコープ値へは追記せず、本スコープの値で置き換える。</param>
    /// <exception cref="ArgumentNullException"><paramref name="attemptIds"/> が null。</exception>
    public IpatOperationTrace(IReadOnlyList<string> attemptIds)
    {
        ArgumentNullException.ThrowIfNull(attemptIds);
        _previous = Current.Value;
        Current.Value = Array.AsReadOnly(attemptIds.ToArray());
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Current.Value = _previous;
    }

    private readonly IReadOnlyList<string>? _previous;
    private bool _disposed;
}
