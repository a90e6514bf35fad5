/*
 * Draws the user's attention to a voting window that has just appeared. It plays the system
 * Exclamation sound, and when the window is not in the foreground it flashes the caption and
 * taskbar button through user32 FlashWindowEx until the window comes to the front. Both methods
 * swallow every exception, so a failed notice never stops the window from being shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalreMex.Views.Voting {
    /// <summary>
    /// ウィンドウが後面にあっても確認・結果の表示に気付けるようにする補助。
    /// 自動投票の確認・結果通知 (<see cref="VoteConfirmationWindow"/>) から使う。
    /// </summary>
    internal static class WindowAttentionHelper {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO {
            /// <summary>
            /// FlashWindowEx requires cbSize to hold the size of this structure, which is why it is
            /// filled from Marshal.SizeOf.
            /// </summary>
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        // FLASHW_ALL (キャプション + タスクバー) | FLASHW_TIMERNOFG (前面に来るまで点滅を続ける)
        private const uint FLASHW_CAPTION = 0x00000001;
        private const uint FLASHW_TRAY = 0x00000002;
        private const uint FLASHW_ALL = FLASHW_CAPTION | FLASHW_TRAY;
        /// <summary>
        /// In user32 this value keeps the flashing going until the window comes to the foreground.
        /// </summary>
        private const uint FLASHW_TIMERNOFG = 0x0000000C;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// 標準の通知音 (SystemSounds.Exclamation) を鳴らし、ウィンドウが現れたことを音で知らせる。
        /// </summary>
        public static void PlayNotificationSound() {
            try {
                System.Media.SystemSounds.Exclamation.Play();
            } catch (Exception) {
                // 音が鳴らない (サウンド無効など) ときも投票結果の表示には影響させない
            }
        }

        /// <summary>
        /// <paramref name="window"/> が前面にないときだけ、タスクバーボタンを点滅させる。
        /// ユーザーが別の作業に移っていても、投票確認・結果のウィンドウが現れたことを知らせる。
        /// </summary>
        public static void FlashTaskbarIfInactive(Window window) {
            if (window == null) {
                return;
            }
            try {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                // Before the window has a native handle there is nothing to flash, so the method
                // returns.
                if (hwnd == IntPtr.Zero) {
                    return;
                }
                if (GetForegroundWindow() == hwnd) {
                    // すでに前面なので点滅は不要
                    return;
                }
                // uCount is set to the largest value so the count never runs out first, and a
                // dwTimeout of 0 uses the system cursor blink rate; the flashing ends when the
                // window comes to the front.
                FLASHWINFO info = new FLASHWINFO {
                    cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                    hwnd = hwnd,
                    dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                    uCount = uint.MaxValue,
                    dwTimeout = 0
                };
                // The return value only reports the window's earlier active state, so it is
                // ignored.
                FlashWindowEx(ref info);
            } catch (Exception) {
                // 通知の補助機能なので、失敗しても確認・結果の表示には影響させない
            }
        }
    }
}
