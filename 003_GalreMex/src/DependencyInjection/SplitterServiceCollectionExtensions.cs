using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Splitting;
using GalreMex.Services.Training.Splitting.Splitters;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> の拡張メソッド
    /// スプリッター登録を一括で行う
    /// </summary>
    public static class SplitterServiceCollectionExtensions
    {
        /// <summary>
        /// スプリッター関連のサービスをDIコンテナに登録する
        /// <para>
        /// 内部で <see cref="ISplitterRegistry"/> を構築するため
        /// 個別スプリッターは <see cref="IEnumerable{T}"/> 経由の注入でも
        /// Registry 経由の注入でも同一インスタンスが共有される。
        /// </para>
        /// </summary>
        public static IServiceCollection AddSplitters(
            this IServiceCollection services)
        {
            // Registration order is the order in which IEnumerable<ISplitter> yields the
            // splitters.
            services.AddSingleton<ISplitter, TimeSeriesSplitter>();
            services.AddSingleton<ISplitter, RandomHashSplitter>();

            // 名前付け Registry
            services.AddSingleton<ISplitterRegistry, SplitterRegistry>();

            return services;
        }
    }
}
