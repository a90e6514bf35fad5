namespace GalreMex;

/// <summary>
/// アプリケーションの静的コンテキスト。
/// </summary>
public static class AppContext
{
    /// <summary>
    /// Settable static holder; it stays null until something assigns it.
    /// </summary>
    public static IServiceProvider Services { get; set; }
}
