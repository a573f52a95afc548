/*
 * Decides at startup whether this app version may run on this PC, using a version JSON fetched
 * over HTTP or, when offline, a locally encrypted copy of the last successful fetch. CheckAsync
 * fetches and stores the raw JSON through SaveCache, then passes the parsed object to Evaluate; if
 * the fetch fails it goes to HandleOffline, which reads the copy through LoadCache and ages it
 * before evaluating it. Evaluate tests the blacklist, then the authorized list, then force_update,
 * and otherwise returns Ok with any notice. The cache key is derived from the MAC address, so a
 * cache written on one machine does not decrypt on another.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WetaxAutomation
{
    // 버전 확인 + MAC 주소 화이트리스트 체크
    // JSON 구조:
    // {
    //   "latest": "1.2",
    //   "authorized": ["1.0", "1.2"],   ← 배포한 버전만 여기에 포함
    //   "force_update": false,
    //   "message": "공지사항",
    //   "blacklist": ["XX-XX-XX-XX-XX-XX"]
    // }
    public static class VersionChecker
    {
        // ===== 버전 확인 URL =====
        static readonly string VersionJsonUrl = Environment.GetEnvironmentVariable("WETAX_VERSION_URL") ??
            "https://updates.example/taxtool-version/main/wetax_version.json";

        // 현재 앱 버전
        const string CurrentVersion = "1.0";

        // 로컬 캐시 파일 경로 (AES-256 + MAC 주소 키로 암호화 저장 — 위변조 방지)
        static readonly string CachePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version_cache.dat");

        // 캐시 유효 기간 — 이 기간 내에는 인터넷 없이 캐시로 버전 정보 제공
        const int CacheValidDays = 7;
        // 캐시 유효 기간을 넘겨도 이 기간까지는 오프라인 허용
        const int CacheGraceDays = 10;

        // =================================================================

        public static async Task<VersionCheckResult> CheckAsync()
        {
            // The same MAC value is matched against the blacklist in Evaluate and also feeds
            // GetCacheKey through a separate call.
            string mac = LicenseManager.GetMacAddress();

            VersionJson remote = null;
            try
            {
                // A new client with an 8-second timeout is created per call. A timeout, an HTTP
                // error or malformed JSON all land in the empty catch and leave remote null.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(8);
                var json = await http.GetStringAsync(VersionJsonUrl);
                remote = JsonSerializer.Deserialize<VersionJson>(json);
                // The raw response text is cached rather than the parsed object, so the cache
                // timestamp marks the last successful fetch.
                if (remote != null) SaveCache(json);  // 성공 시 로컬 캐시 갱신
            }
            catch (Exception)
            {
                // 인터넷 없음 → 캐시 사용
            }

            // A null remote means no usable network answer, so the decision falls back to the
            // cache.
            if (remote == null)
                return HandleOffline(mac);

            return Evaluate(remote, mac);
        }

        // 오프라인 시 캐시로 판단
        static VersionCheckResult HandleOffline(string mac)
        {
            // LoadCache returns (null, DateTime.MinValue) for a missing, truncated or
            // undecryptable file, so a changed MAC looks the same as having no cache.
            var (cachedJson, savedAt) = LoadCache();

            if (cachedJson == null)
                return new VersionCheckResult(VersionStatus.NetworkUnavailable);

            var cached = JsonSerializer.Deserialize<VersionJson>(cachedJson);
            if (cached == null)
                return new VersionCheckResult(VersionStatus.NetworkUnavailable);

            // The cast truncates, so 7.9 days counts as 7 and still falls inside the valid window.
            // At 9 days, Ok results get the stale-cache warning; at 11 days, the result is
            // NetworkUnavailable whatever the cache says.
            int elapsedDays = (int)(DateTime.UtcNow - savedAt).TotalDays;

            // 캐시 유예 기간 초과 → 인터넷 연결 요구
            if (elapsedDays > CacheGraceDays)
                return new VersionCheckResult(
                    VersionStatus.NetworkUnavailable,
                    $"인터넷 연결을 확인해주세요.\n(마지막 확인: {elapsedDays}일 전)");

            // 캐시 유효 기간 내 → 캐시 기준으로 정상 동작
            var result = Evaluate(cached, mac);

            // 유효 기간은 지났지만 유예 기간 내 → 경고 메시지 추가
            if (elapsedDays > CacheValidDays && result.Status == VersionStatus.Ok)
                return result with
                {
                    Message = $"인터넷에 연결되지 않아 캐시된 버전 정보를 사용합니다.\n" +
                              $"(마지막 확인: {elapsedDays}일 전)\n\n" +
                              result.Message
                };

            // Non-Ok results from the cache, such as Blacklisted or ForceUpdate, are returned as
            // they are, with no staleness note.
            return result;
        }

        // 버전 정보 평가
        static VersionCheckResult Evaluate(VersionJson v, string mac)
        {
            // 1. 블랙리스트 확인
            if (v.Blacklist != null)
            {
                // Only the blacklist entry is trimmed, and the match ignores case, so "
                // aa-bb-cc-dd-ee-ff " matches "AA-BB-CC-DD-EE-FF".
                foreach (var blocked in v.Blacklist)
                {
                    if (string.Equals(blocked.Trim(), mac, StringComparison.OrdinalIgnoreCase))
                    {
                        return new VersionCheckResult(
                            VersionStatus.Blacklisted,
                            "이 PC의 라이선스가 비활성화됐습니다.\n" +
                            "문의: taxtool.example");
                    }
                }
            }

            // 2. 미인가 버전 체크 (authorized 목록에 없으면 즉시 차단)
            if (v.Authorized != null && v.Authorized.Length > 0)
            {
                // This runs only after the blacklist, so a blacklisted PC gets the Blacklisted
                // message. A missing or empty authorized array places no restriction on the
                // version.
                if (!Array.Exists(v.Authorized,
                    a => string.Equals(a, CurrentVersion, StringComparison.OrdinalIgnoreCase)))
                {
                    return new VersionCheckResult(
                        VersionStatus.Unauthorized,
                        $"이 버전(v{CurrentVersion})은 사용이 중지됐습니다.\n" +
                        $"최신 버전을 구매처에서 다운로드해주세요.",
                        v.Latest);
                }
            }

            // 3. 강제 업데이트
            if (v.ForceUpdate)
            {
                // This is string equality, not ordering, so any latest value other than
                // CurrentVersion triggers the block; "1.00" differs from "1.0".
                string latest = v.Latest ?? "";
                if (!string.Equals(latest, CurrentVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return new VersionCheckResult(
                        VersionStatus.ForceUpdate,
                        $"필수 업데이트가 있습니다.\n" +
                        $"현재: v{CurrentVersion}  →  최신: v{latest}\n\n" +
                        $"업데이트 없이는 사용할 수 없습니다.\n" +
                        $"구매처에서 최신 버전을 다운로드해주세요.",
                        latest);
                }
            }

            // 4. 공지사항
            string note = !string.IsNullOrWhiteSpace(v.Message) ? v.Message : null;
            // A blank or whitespace-only message becomes null. Latest is passed through so callers
            // can show the version badge through HasNewerVersion.
            return new VersionCheckResult(VersionStatus.Ok, note, v.Latest);
        }

        // 최신 버전이 현재 버전('1.0')과 다른지 확인 — 설정 탭 버전 뱃지 표시용
        public static bool HasNewerVersion(string latestVersion) =>
            !string.IsNullOrEmpty(latestVersion) &&
            !string.Equals(latestVersion, CurrentVersion, StringComparison.OrdinalIgnoreCase);

        // 수동 갱신 확인 — 앱 실행 없이 버전 JSON만 직접 받아 캐시 갱신 후 결과 문자열 반환
        public static async Task<string> ManualCheckAsync()
        {
            try
            {
                // The fetch matches CheckAsync, but only Latest is compared; the blacklist,
                // authorized list and force_update are not evaluated here.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(8);
                var json    = await http.GetStringAsync(VersionJsonUrl);
                var remote  = JsonSerializer.Deserialize<VersionJson>(json);
                if (remote == null) return "버전 정보를 읽을 수 없습니다.";
                // Storing the response here means a later offline CheckAsync ages the cache from
                // this manual check.
                SaveCache(json);
                if (string.Equals(remote.Latest, CurrentVersion, StringComparison.OrdinalIgnoreCase))
                    return "현재 최신 버전입니다. (v" + CurrentVersion + ")";
                return "새 버전 v" + remote.Latest + "가 있습니다.\n현재: v" + CurrentVersion;
            }
            catch (Exception)
            {
                // Every failure, including a timeout, collapses into this single message.
                return "버전 확인 실패 — 인터넷 연결을 확인하세요.";
            }
        }

        // ===== 캐시 저장·로드 (AES-256 암호화) =====
        // 키 = MAC 주소 + 고정 솔트 → 다른 PC에서는 복호화 불가
        // 포맷: [16바이트 IV] + [암호화된 {timestampUTC}|{jsonContent}]

        static void SaveCache(string json)
        {
            try
            {
                // The "O" format gives a round-trip ISO timestamp with no '|', so splitting on the
                // first '|' in LoadCache still works when the JSON itself contains '|'.
                string combined = $"{DateTime.UtcNow:O}|{json}";
                byte[] plain = Encoding.UTF8.GetBytes(combined);
                byte[] key   = GetCacheKey();

                using var aes = Aes.Create();
                aes.Key = key;
                // Each save gets a fresh random IV, written unencrypted as the first 16 bytes so
                // LoadCache can recover it.
                aes.GenerateIV();

                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);  // 앞 16바이트에 IV 저장
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(plain, 0, plain.Length);
                        cs.FlushFinalBlock();
                        // The write comes after FlushFinalBlock so the final padded block is in
                        // the buffer; each save replaces the previous file entirely.
                        File.WriteAllBytes(CachePath, ms.ToArray());
                    }
                }
            }
            catch (Exception) { /* 캐시 저장 실패는 무시 */ }
        }

        /// <summary>
        /// The DateTime half is meaningful only when Json is non-null.
        /// </summary>
        static (string Json, DateTime SavedAt) LoadCache()
        {
            try
            {
                byte[] data = File.ReadAllBytes(CachePath);
                byte[] key  = GetCacheKey();

                using var aes = Aes.Create();
                aes.Key = key;
                var iv = new byte[16];
                // A file shorter than 16 bytes throws here and ends in the catch as "no cache".
                Array.Copy(data, 0, iv, 0, 16);
                aes.IV = iv;

                using var ms = new MemoryStream(data, 16, data.Length - 16);
                using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
                // Decrypting with a key from a different MAC normally fails the padding check and
                // throws, so a copied cache file yields null.
                using var sr = new StreamReader(cs, Encoding.UTF8);
                string combined = sr.ReadToEnd();

                // 형식: "{ISO8601타임스탬프}|{json}"
                int sep = combined.IndexOf('|');
                if (sep < 0) return (null, DateTime.MinValue);

                // RoundtripKind keeps the value as UTC, so HandleOffline's subtraction from
                // DateTime.UtcNow compares like with like.
                var savedAt = DateTime.Parse(
                    combined.Substring(0, sep),
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind);
                return (combined.Substring(sep + 1), savedAt);
            }
            catch (Exception) { return (null, DateTime.MinValue); }
        }

        // MAC 주소 + 솔트로 32바이트 AES 키 생성 (SHA-256)
        static byte[] GetCacheKey()
        {
            // The fixed suffix is appended before hashing, so the key changes whenever
            // GetMacAddress returns a different value.
            string keyMaterial = LicenseManager.GetMacAddress() + "WetaxAuto_VersionCache";
            using var sha = SHA256.Create();
            // SHA-256 yields 32 bytes, which sets the Aes instance to a 256-bit key.
            return sha.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
        }

        // =================================================================

        private sealed class VersionJson
        {
            /// <summary>
            /// These attributes map the snake_case JSON names. A missing force_update deserializes
            /// as false, and missing arrays or strings stay null, which Evaluate treats as no
            /// restriction.
            /// </summary>
            [JsonPropertyName("latest")]       public string   Latest      { get; set; }
            [JsonPropertyName("authorized")]   public string[] Authorized  { get; set; }
            [JsonPropertyName("force_update")] public bool     ForceUpdate { get; set; }
            [JsonPropertyName("message")]      public string   Message     { get; set; }
            [JsonPropertyName("blacklist")]    public string[] Blacklist   { get; set; }
        }
    }
}
