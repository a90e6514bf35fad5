using System;
using System.Collections.Generic;

namespace GalreMex.Infrastructure
{
    /// <summary>
    /// イベント購読を一括管理するマネージャー
    /// Disposeパターンを使用して、リソースのリークを防止します
    /// </summary>
    public partial class EventSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Undo actions run in the order they were registered.
        /// </summary>
        private readonly List<Action> _unsubscribeActions = new List<Action>();
        private bool _disposed;

        /// <summary>
        /// イベントを購読し、アンサブスクライブアクションを登録します
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型</typeparam>
        /// <param name="source">イベントソース</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="handler">イベントハンドラー</param>
        public void Subscribe<TSource>(TSource source, string eventName, EventHandler handler)
            where TSource : class
        {
            // The overloads differ only in delegate type and all forward to the shared Subscribe
            // overload.
            Subscribe<TSource, EventHandler>(source, eventName, handler);
        }

        /// <summary>
        /// イベントを購読し、アンサブスクライブアクションを登録します（ジェネリック版）
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型</typeparam>
        /// <typeparam name="TEventArgs">イベント引数の型</typeparam>
        /// <param name="source">イベントソース</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="handler">イベントハンドラー</param>
        public void Subscribe<TSource, TEventArgs>(TSource source, string eventName, EventHandler<TEventArgs> handler)
            where TSource : class
        {
            Subscribe<TSource, EventHandler<TEventArgs>>(source, eventName, handler);
        }

        /// <summary>
        /// Actionイベントを購読し、アンサブスクライブアクションを登録します
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型</typeparam>
        /// <param name="source">イベントソース</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="handler">イベントハンドラー</param>
        public void SubscribeAction<TSource>(TSource source, string eventName, Action handler)
            where TSource : class
        {
            Subscribe<TSource, Action>(source, eventName, handler);
        }

        /// <summary>
        /// パラメータ付きActionイベントを購読し、アンサブスクライブアクションを登録します
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型</typeparam>
        /// <typeparam name="T">イベント引数の型</typeparam>
        /// <param name="source">イベントソース</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="handler">イベントハンドラー</param>
        public void SubscribeAction<TSource, T>(TSource source, string eventName, Action<T> handler)
            where TSource : class
        {
            Subscribe<TSource, Action<T>>(source, eventName, handler);
        }

        /// <summary>
        /// 2つのパラメータ付きActionイベントを購読し、アンサブスクライブアクションを登録します
        /// </summary>
        /// <typeparam name="TSource">イベントソースの型</typeparam>
        /// <typeparam name="T1">1つ目のパラメータの型</typeparam>
        /// <typeparam name="T2">2つ目のパラメータの型</typeparam>
        /// <param name="source">イベントソース</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="handler">イベントハンドラー</param>
        public void SubscribeAction<TSource, T1, T2>(TSource source, string eventName, Action<T1, T2> handler)
            where TSource : class
        {
            Subscribe<TSource, Action<T1, T2>>(source, eventName, handler);
        }

        /// <summary>
        /// カスタムアンサブスクライブアクションを登録します
        /// 自動解除が不要な場合はこのメソッドを直接使用してください
        /// </summary>
        /// <param name="unsubscribeAction">解除時に実行するアクション</param>
        /// <exception cref="ArgumentNullException"><paramref name="unsubscribeAction"/> is null</exception>
        public void RegisterUnsubscribe(Action unsubscribeAction)
        {
            if (unsubscribeAction == null)
                throw new ArgumentNullException(nameof(unsubscribeAction));

            // Duplicates are kept, so registering the same action twice runs it twice and counts
            // twice.
            _unsubscribeActions.Add(unsubscribeAction);
        }

        /// <summary>
        /// すべての購読数
        /// </summary>
        public int SubscriptionCount => _unsubscribeActions.Count;

        /// <summary>
        /// すべてのイベント購読を解除します
        /// </summary>
        public void UnsubscribeAll()
        {
            // Throwing from an action does not stop the rest; each one runs once and the list is
            // then emptied.
            foreach (var action in _unsubscribeActions)
            {
                try
                {
                    action();
                }
                catch
                {
                    // 解除時のエラーは無視（コンポーネントが既に破棄されている可能性があるため）
                }
            }
            // After clearing, UnsubscribeAll can be called again without re-running old actions,
            // and the manager stays usable.
            _unsubscribeActions.Clear();
        }

        /// <summary>
        /// リソースを解放し、すべてのイベント購読を解除します
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing; Subscribe after Dispose still works but no later
            // Dispose will undo it.
            if (!_disposed)
            {
                UnsubscribeAll();
                _disposed = true;
            }
        }
    }
}
