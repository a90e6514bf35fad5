/*
 * Holds voting notices while they cannot be shown and later shows them together as one message.
 * Three injected delegates decide whether display is blocked, how a flush is scheduled, and how
 * text is shown. A flag allows at most one scheduled flush at a time, and a list paired with an
 * ordinal set keeps the order of first arrival while dropping exact duplicates.
 */
using System;
using System.Collections.Generic;

namespace GalreMex.Views.Voting {
    /// <summary>
    /// 投票の通知を、表示できない間は溜めておき、表示できるようになったら重複を除いてまとめて表示するキュー。
    /// </summary>
    internal sealed class DeferredVotingNotificationQueue {
        private readonly Func<bool> _isPresentationBlocked;
        private readonly Action<Action> _beginInvoke;
        private readonly Action<string> _show;
        private bool _flushScheduled;
        private readonly List<string> _pendingMessages = new List<string>();
        private readonly HashSet<string> _pendingMessageSet = new HashSet<string>(StringComparer.Ordinal);

        public DeferredVotingNotificationQueue(Func<bool> isPresentationBlocked, Action<Action> beginInvoke, Action<string> show) {
            _isPresentationBlocked = isPresentationBlocked ?? throw new ArgumentNullException(nameof(isPresentationBlocked));
            _beginInvoke = beginInvoke ?? throw new ArgumentNullException(nameof(beginInvoke));
            _show = show ?? throw new ArgumentNullException(nameof(show));
        }

        public void Notify(string message) {
            // Null, empty and whitespace-only messages are dropped.
            if (string.IsNullOrWhiteSpace(message)) {
                return;
            }
            // 表示でき、溜まっている通知も予約済みの表示も無ければそのまま表示する
            if (!_isPresentationBlocked() && _pendingMessages.Count == 0 && !_flushScheduled) {
                _show(message);
                return;
            }
            // Example: "A", "B", "A" arriving while a modal dialog is open are stored as A then B,
            // and later shown once as "A", a blank line, then "B".
            if (_pendingMessageSet.Add(message)) {
                _pendingMessages.Add(message);
            }
            // While blocked, nothing is scheduled here; OnThreadModalEnded must be called later,
            // or the messages stay pending.
            if (!_isPresentationBlocked()) {
                ScheduleFlush();
            }
        }

        public void OnThreadModalEnded() {
            if (_pendingMessages.Count > 0) {
                ScheduleFlush();
            }
        }

        private void ScheduleFlush() {
            // Repeated calls before the flush runs add no further dispatcher work.
            if (_flushScheduled) {
                return;
            }
            _flushScheduled = true;
            _beginInvoke(Flush);
        }

        private void Flush() {
            // The flag is cleared first, so a flush that finds display blocked again can be
            // scheduled once more on the next OnThreadModalEnded.
            _flushScheduled = false;
            // A modal dialog can open between scheduling and running, so blocking is checked again
            // and the messages are kept if it is.
            if (_isPresentationBlocked() || _pendingMessages.Count == 0) {
                return;
            }
            string combinedMessage = string.Join("\n\n", _pendingMessages);
            // The list and the set are cleared together, so a message already shown can be queued
            // again later.
            _pendingMessages.Clear();
            _pendingMessageSet.Clear();
            _show(combinedMessage);
        }
    }
}
