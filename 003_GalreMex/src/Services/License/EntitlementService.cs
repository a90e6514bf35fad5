/*
 * Turns an access token into an entitlement and compares entitlements to decide when the UI must
 * change. EntitlementService asks the injected JWT parser for claims and does not rethrow on a bad
 * token: a blank token yields a signed-out guest, and a failed parse yields a logged guest
 * fallback. EntitlementComparer checks whether two responses grant the same thing and whether
 * moving from one to the other loses access.
 */
using System;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License
{
    /// <summary>
    /// 現在の entitlement とサーバー応答を比較し、UI 反映が必要か判断する。
    /// </summary>
    internal static class EntitlementComparer
    {
        public static bool IsSameGrant(EntitlementResponse current, EntitlementResponse next)
        {
            // Either side null counts as different, so even two nulls report a change.
            if (current == null || next == null) return false;

            // ServerTime matters only while the current entitlement has an upcoming trial end, so
            // a new server time then counts as a change; otherwise it is ignored.
            return current.Plan == next.Plan &&
                   current.DeviceStatus == next.DeviceStatus &&
                   current.PaymentWarning == next.PaymentWarning &&
                   current.GracePeriodEnd == next.GracePeriodEnd &&
                   current.TrialEnd == next.TrialEnd &&
                   current.TrialCancelAtPeriodEnd == next.TrialCancelAtPeriodEnd &&
                   (!TrialEndingNotification.HasUpcomingTrialEnd(current) ||
                    current.ServerTime == next.ServerTime) &&
                   current.IsFallback == next.IsFallback &&
                   current.IsSignedOut == next.IsSignedOut &&
                   current.FallbackMessage == next.FallbackMessage &&
                   current.Email == next.Email &&
                   current.HasRegisteredDevices == next.HasRegisteredDevices;
        }

        /// <summary>
        /// サーバー応答が、現在よりアクセス権を失う variant かを判定する。
        /// </summary>
        public static bool IsDowngrade(EntitlementResponse current, EntitlementResponse next)
        {
            // A missing response on either side is never a downgrade.
            if (current == null || next == null) return false;

            // Pro 以上 → 非 Pro（Guest 等に落ちる）
            if (RaceAccessPolicy.IsProPlan(current.Plan) && !RaceAccessPolicy.IsProPlan(next.Plan))
            {
                return true;
            }

            // 利用可能 → 制限状態（凍結等）
            if (!DeviceStatuses.IsRestricted(current.DeviceStatus) &&
                DeviceStatuses.IsRestricted(next.DeviceStatus))
            {
                return true;
            }

            // Any other change, such as an upgrade or a payment warning alone, is not a downgrade.
            return false;
        }
    }

    /// <summary>
    /// License v2: JWT から最小限の権限情報を取得する実装
    /// </summary>
    public class EntitlementService : IEntitlementService
    {
        private readonly IJwtClaimsParser _jwtParser;

        public EntitlementService(IJwtClaimsParser jwtParser)
        {
            _jwtParser = jwtParser ?? throw new ArgumentNullException(nameof(jwtParser));
        }

        public EntitlementResponse GetEntitlementsFromJwt(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // A blank or whitespace token means not signed in, which differs from the fallback
                // used when a present token fails to parse.
                return EntitlementResponse.CreateSignedOutGuest();
            }

            var result = _jwtParser.Parse(accessToken);
            if (result.Status == JwtParseStatus.Success)
            {
                return result.Entitlement;
            }

            Log.Warning("License v2: JWT パースに失敗 ({Reason}). ゲスト扱いとします。", result.FailureReason);
            return EntitlementResponse.CreateGuestFallback();
        }
    }
}
