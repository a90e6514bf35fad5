/*
 * Talks to two Supabase edge functions, "account" and "device-proof", sending the publishable key
 * in the apikey header and the signed-in user's access token as a Bearer token. GetAccountAsync
 * reads the account state. RegisterDeviceAsync gets or creates a device key, asks for a "register"
 * challenge, signs it and PUTs the registration, turning the HTTP status into a
 * DeviceRegistrationResult. VerifyDevicePossessionAsync tries each stored key in turn, asking for
 * "authorize" challenges and sending signatures until one is accepted. Every request from one
 * instance goes through the same HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License
{
    /// <summary>
    /// サインイン済みユーザーの Supabase アクセストークンで、サーバー側の
    /// アカウント状態取得・端末登録を行う実装。
    /// </summary>
    public class AccountService : IAccountService
    {
        /// <summary>
        /// Trailing slashes are trimmed each time a path is appended, so a base URL ending in '/'
        /// does not produce a double slash before "functions".
        /// </summary>
        private readonly string _supabaseUrl;
        private readonly string _supabasePublishableKey;
        private readonly string _appVersion;
        /// <summary>
        /// Created once per instance; when a handler is passed to the constructor, every request
        /// goes through it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IDeviceKeyService _deviceKeyService;

        public AccountService(
            string supabaseUrl,
            string supabasePublishableKey,
            string appVersion = "",
            HttpMessageHandler httpHandler = null,
            IDeviceKeyService deviceKeyService = null)
        {
            _supabaseUrl = supabaseUrl ?? throw new ArgumentNullException(nameof(supabaseUrl));
            _supabasePublishableKey = supabasePublishableKey ?? throw new ArgumentNullException(nameof(supabasePublishableKey));
            // A null version becomes empty, and AddAppVersion then leaves the app_version field
            // out of the payloads.
            _appVersion = appVersion ?? string.Empty;
            // When no key service is given, keys come from CngDeviceKeyService.
            _deviceKeyService = deviceKeyService ?? new CngDeviceKeyService();
            _httpClient = httpHandler != null ? new HttpClient(httpHandler) : new HttpClient();
            // The 30-second limit applies to each SendAsync separately, so one registration (a
            // challenge plus a proof) can take up to about a minute.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<AccountResponse> GetAccountAsync(string accessToken, CancellationToken ct = default)
        {
            string url = _supabaseUrl.TrimEnd('/') + "/functions/v1/account";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("apikey", _supabasePublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _httpClient.SendAsync(request, ct);
            // Unlike registration, no status gets its own result here; any non-success status
            // throws.
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync(ct);
            // A body that deserializes to null, such as the literal "null", yields an empty
            // AccountResponse rather than null.
            return JsonConvert.DeserializeObject<AccountResponse>(json) ?? new AccountResponse();
        }

        public async Task<DeviceRegistrationResult> RegisterDeviceAsync(
            string accessToken, string deviceId, string deviceName, string reauthenticationCodeVerifier = null, CancellationToken ct = default)
        {
            // The key is fetched first because the challenge request must carry its key id.
            DevicePublicKey publicKey = _deviceKeyService.GetOrCreate(deviceId);
            DeviceChallenge challenge = await IssueDeviceChallengeAsync(
                accessToken, deviceId, publicKey.KeyId, "register", reauthenticationCodeVerifier, ct);
            // With purpose "register", IssueDeviceChallengeAsync returns null only for a 403 whose
            // error is "recent_desktop_authentication_required"; its 404 branch applies to
            // "authorize" alone.
            if (challenge == null)
            {
                return new DeviceRegistrationResult
                {
                    Status = DeviceRegistrationStatus.RecentDesktopAuthenticationRequired
                };
            }

            return await RegisterWithProofAsync(accessToken, deviceId, deviceName, publicKey, challenge, ct);
        }

        private async Task<DeviceRegistrationResult> RegisterWithProofAsync(
            string accessToken,
            string deviceId,
            string deviceName,
            DevicePublicKey publicKey,
            DeviceChallenge challenge,
            CancellationToken ct)
        {
            string url = _supabaseUrl.TrimEnd('/') + "/functions/v1/account";

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Add("apikey", _supabasePublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The signature covers the UTF-8 bytes of the challenge text, and that same text is
            // echoed back in the payload so the server can match it with challenge_id.
            byte[] signature = _deviceKeyService.Sign(deviceId, publicKey.KeyId, Encoding.UTF8.GetBytes(challenge.Challenge));
            // The algorithm label must equal the one IssueDeviceChallengeAsync checks on the
            // challenge response.
            var payload = new JObject
            {
                ["device_id"] = deviceId,
                ["device_name"] = deviceName,
                ["challenge_id"] = challenge.ChallengeId,
                ["challenge"] = challenge.Challenge,
                ["key_id"] = publicKey.KeyId,
                ["public_key_spki"] = publicKey.PublicKeySpki,
                ["signature"] = Base64Url(signature),
                ["algorithm"] = "ecdsa-p256-sha256-p1363-v1",
                ["key_storage"] = publicKey.KeyStorage
            };
            AddAppVersion(payload);
            request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            Log.Debug("デバイス登録リクエスト送信: PUT {Url}", url);

            using var response = await _httpClient.SendAsync(request, ct);
            // The body is read before the status checks because the 409 and 429 branches parse it.
            string json = await response.Content.ReadAsStringAsync(ct);

            Log.Debug("デバイス登録レスポンス: {StatusCode}", (int)response.StatusCode);

            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // 409: パソコン数上限超過
                var errorJson = JObject.Parse(json);
                // An error of "invalid_or_expired_challenge" maps to ChallengeExpired,
                // "device_key_mismatch" to KeyMismatch, and any other or missing error to
                // LimitExceeded. MaxDevices falls back to 2 when max_devices is absent or null.
                string error = errorJson.Value<string>("error");
                return new DeviceRegistrationResult
                {
                    Status = error == "invalid_or_expired_challenge"
                        ? DeviceRegistrationStatus.ChallengeExpired
                        : error == "device_key_mismatch"
                            ? DeviceRegistrationStatus.KeyMismatch
                            : DeviceRegistrationStatus.LimitExceeded,
                    MaxDevices = errorJson.Value<int?>("max_devices") ?? 2
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // AvailableAt stays null when available_at is missing or unparseable, so callers
                // must cope with a quota result that has no time.
                return new DeviceRegistrationResult
                {
                    Status = DeviceRegistrationStatus.RegistrationQuotaExceeded,
                    AvailableAt = TryReadAvailableAt(json)
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // A 403 maps to ProofRejected without reading the body.
                return new DeviceRegistrationResult
                {
                    Status = DeviceRegistrationStatus.ProofRejected
                };
            }

            // Any other non-success status, 401 or 500 for example, throws HttpRequestException.
            response.EnsureSuccessStatusCode();

            // 200: 登録成功または冪等な再登録
            var result = JsonConvert.DeserializeAnonymousType(json, new { status = "", trial_device_blocked = false });
            return new DeviceRegistrationResult
            {
                Status = result?.status == "already_registered"
                    ? DeviceRegistrationStatus.AlreadyRegistered
                    : DeviceRegistrationStatus.Registered,
                TrialDeviceBlocked = result?.trial_device_blocked ?? false
            };
        }

        /// <summary>
        /// POSTs to device-proof and returns a validated challenge. It returns null for two
        /// refusals the callers handle: 403 "recent_desktop_authentication_required" and, for
        /// purpose "authorize" only, 404 "device_key_not_registered". Every other failure throws.
        /// </summary>
        private async Task<DeviceChallenge> IssueDeviceChallengeAsync(
            string accessToken,
            string deviceId,
            string keyId,
            string purpose,
            string reauthenticationCodeVerifier,
            CancellationToken ct)
        {
            string url = _supabaseUrl.TrimEnd('/') + "/functions/v1/device-proof";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("apikey", _supabasePublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(
                JsonConvert.SerializeObject(new { device_id = deviceId, key_id = keyId, purpose, reauthentication_code_verifier = reauthenticationCodeVerifier }),
                Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request, ct);
            string json = await response.Content.ReadAsStringAsync(ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
                && TryReadErrorCode(json) == "recent_desktop_authentication_required")
            {
                return null;
            }
            // The 404 case is limited to "authorize", so during registration a 404 reaches
            // EnsureSuccessStatusCode and throws.
            if (purpose == "authorize"
                && response.StatusCode == System.Net.HttpStatusCode.NotFound
                && TryReadErrorCode(json) == "device_key_not_registered")
            {
                return null;
            }
            response.EnsureSuccessStatusCode();
            DeviceChallenge challenge = JsonConvert.DeserializeObject<DeviceChallenge>(json)
                ?? throw new InvalidOperationException("端末challenge応答を読み取れません。");
            // Empty, whitespace or null fields, or any other algorithm name, are rejected here so
            // that Sign is never called on a challenge the proof step would not match.
            if (challenge.Algorithm != "ecdsa-p256-sha256-p1363-v1"
                || string.IsNullOrWhiteSpace(challenge.ChallengeId)
                || string.IsNullOrWhiteSpace(challenge.Challenge))
            {
                throw new InvalidOperationException("端末challenge応答が不正です。");
            }

            return challenge;
        }

        /// <summary>
        /// Returns true on the first accepted proof. A null challenge, 403 or 404 moves on to the
        /// next key, while 409 gets a fresh challenge for the same key. Other failures throw. It
        /// returns false when no key exists or every key fails.
        /// </summary>
        public async Task<bool> VerifyDevicePossessionAsync(string accessToken, string deviceId, CancellationToken ct = default)
        {
            foreach (DevicePublicKey publicKey in _deviceKeyService.GetExisting(deviceId))
            {
                // Two tries per key: if both proofs return 409, the loop ends and the next key
                // from GetExisting is tried.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    DeviceChallenge challenge = await IssueDeviceChallengeAsync(
                        accessToken, deviceId, publicKey.KeyId, "authorize", null, ct);
                    if (challenge == null)
                    {
                        break;
                    }

                    string url = _supabaseUrl.TrimEnd('/') + "/functions/v1/device-proof";
                    // Because `using var` is scoped to the loop body, the request and response are
                    // disposed at the end of each pass, including on continue and break.
                    using var request = new HttpRequestMessage(HttpMethod.Put, url);
                    request.Headers.Add("apikey", _supabasePublishableKey);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    var payload = new JObject
                    {
                        ["device_id"] = deviceId,
                        ["key_id"] = publicKey.KeyId,
                        ["challenge_id"] = challenge.ChallengeId,
                        ["challenge"] = challenge.Challenge,
                        ["signature"] = Base64Url(_deviceKeyService.Sign(deviceId, publicKey.KeyId, Encoding.UTF8.GetBytes(challenge.Challenge))),
                        ["algorithm"] = "ecdsa-p256-sha256-p1363-v1"
                    };
                    AddAppVersion(payload);
                    request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    using var response = await _httpClient.SendAsync(request, ct);
                    // The proof response body is never read; only its status decides the outcome.
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        continue;
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
                        || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        break;
                    }
                    response.EnsureSuccessStatusCode();
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for a missing, blank, unparseable or non-JSON value instead of throwing, so
        /// a 429 result is still produced.
        /// </summary>
        private static DateTimeOffset? TryReadAvailableAt(string responseBody)
        {
            try
            {
                using JsonTextReader reader = new(new System.IO.StringReader(responseBody))
                {
                    DateParseHandling = DateParseHandling.None
                };
                string value = JObject.Load(reader).Value<string>("available_at");
                // AssumeUniversal reads a timestamp with no offset as UTC; a value with an
                // explicit offset keeps it.
                return string.IsNullOrWhiteSpace(value)
                    || !DateTimeOffset.TryParse(
                        value,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset availableAt)
                    ? null
                    : availableAt;
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidCastException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the "error" string, or null when the body is not a JSON object or has no such
        /// field, so the status checks above can compare it without guarding.
        /// </summary>
        private static string TryReadErrorCode(string responseBody)
        {
            try
            {
                return JObject.Parse(responseBody).Value<string>("error");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the snake_case challenge response. Properties start empty, so missing fields fail
        /// the validation in IssueDeviceChallengeAsync.
        /// </summary>
        private sealed class DeviceChallenge
        {
            [JsonProperty("challenge_id")]
            public string ChallengeId { get; set; } = string.Empty;

            [JsonProperty("challenge")]
            public string Challenge { get; set; } = string.Empty;

            [JsonProperty("algorithm")]
            public string Algorithm { get; set; } = string.Empty;
        }

        /// <summary>
        /// Base64url without padding: the bytes FB FF encode as "+/8=" in standard Base64 and
        /// become "-_8" here.
        /// </summary>
        private static string Base64Url(ReadOnlySpan<byte> value)
            => Convert.ToBase64String(value, Base64FormattingOptions.None)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');

        /// <summary>
        /// Adds app_version only when a non-empty version was configured; otherwise the payload is
        /// sent without that field.
        /// </summary>
        private void AddAppVersion(JObject payload)
        {
            if (!string.IsNullOrEmpty(_appVersion))
            {
                payload["app_version"] = _appVersion;
            }
        }
    }
}
