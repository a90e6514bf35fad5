/*
 * Attaches a handler to an event found by name through reflection. It registers the matching
 * removal with this manager through RegisterUnsubscribe, so later unsubscription removes exactly
 * this handler from this source.
 */
using System;
using System.Reflection;

namespace GalreMex.Infrastructure
{
    public partial class EventSubscriptionManager
    {
        /// <summary>
        /// 名前で指定したイベントへハンドラーを追加し、同じハンドラーを外す解除アクションを登録します（各オーバーロードの共通処理）。
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型（イベントはこの型、無ければ実体の型から探す）</typeparam>
        /// <typeparam name="TDelegate">ハンドラーのデリゲート型</typeparam>
        /// <exception cref="ArgumentException">イベントが見つからない</exception>
        public void Subscribe<TSource, TDelegate>(TSource source, string eventName, TDelegate handler)
            where TSource : class
            where TDelegate : Delegate
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(handler);
            // The declared type is searched first, then the runtime type, so an event that exists
            // only on a derived class is still found. An event found on neither type throws
            // ArgumentException.
            EventInfo eventInfo = typeof(TSource).GetEvent(eventName)
                ?? source.GetType().GetEvent(eventName)
                ?? throw new ArgumentException($"イベント '{eventName}' が {typeof(TSource).Name} にありません。", nameof(eventName));

            eventInfo.AddEventHandler(source, handler);
            RegisterUnsubscribe(() => eventInfo.RemoveEventHandler(source, handler));
        }
    }
}
