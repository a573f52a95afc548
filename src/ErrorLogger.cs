using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WetaxAutomation
{
    /// <summary>
    /// 실행 파일 옆 error_log.txt에 오류를 기록하고, 기록 파일을 정리·삭제·전송한다.
    /// </summary>
    public static class ErrorLogger
    {
        static readonly string LogFolder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly object Sync = new();

        // 이 크기를 넘으면 날짜를 붙인 파일로 넘기고 새로 시작
        const long MaxLogBytes = 1024 * 1024;

        public static string GetLogPath() => Path.Combine(LogFolder, "error_log.txt");

        public static void Log(string context, int page = 0, int row = 0, string name = null, Exception ex = null)
        {
            var sb = new StringBuilder($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}]");
            if (page > 0) sb.Append($" 페이지 {page}");
            if (row > 0) sb.Append($" 행 {row}");
            if (!string.IsNullOrEmpty(name)) sb.Append($" {name}");
            if (ex != null) sb.Append($"{Environment.NewLine}  {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            try
            {
                lock (Sync)
                    File.AppendAllText(GetLogPath(), sb.ToString() + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { /* 기록 실패는 작업을 멈추지 않는다 */ }
        }

        public static string[] GetRecentLines(int count = 50)
        {
            if (!File.Exists(GetLogPath())) return Array.Empty<string>();
            var lines = File.ReadAllLines(GetLogPath(), Encoding.UTF8);
            return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
        }

        public static void RotateIfNeeded()
        {
            var log = new FileInfo(GetLogPath());
            if (log.Exists && log.Length > MaxLogBytes)
                File.Move(log.FullName, Path.Combine(LogFolder, $"{DateTime.Now:yyyyMMdd_HHmmss}_error_log.txt"), true);
        }

        // folder 안에서 pattern에 맞고 days일 넘게 수정되지 않은 파일을 지운다
        public static void CleanOldFiles(string folder, string pattern, int days)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, pattern))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                        File.Delete(file);
                }
                catch (Exception) { /* 사용 중인 파일은 다음 실행 때 */ }
            }
        }

        // 오류 로그(넘긴 것 포함)와 세션 기록(*_wetax_log.txt)을 모두 지운다
        public static void DeleteAllLogs()
        {
            foreach (var file in Directory.GetFiles(LogFolder, "*_log.txt"))
                File.Delete(file);
        }

        /// <summary>
        /// 오류 로그를 텔레그램 봇(sendDocument)으로 보낸다. names의 고객 이름은 홍*동처럼 가린다.
        /// 주소·토큰·채팅은 WETAX_TELEGRAM_URL / WETAX_TELEGRAM_TOKEN / WETAX_TELEGRAM_CHAT.
        /// </summary>
        public static async Task<bool> SendLogsToTelegramAsync(string version, IEnumerable<string> names)
        {
            string apiUrl = Environment.GetEnvironmentVariable("WETAX_TELEGRAM_URL") ?? "https://api.telegram.org";
            string token  = Environment.GetEnvironmentVariable("WETAX_TELEGRAM_TOKEN");
            string chat   = Environment.GetEnvironmentVariable("WETAX_TELEGRAM_CHAT") ?? "";
            if (string.IsNullOrEmpty(token) || !File.Exists(GetLogPath())) return false;

            try
            {
                string text = File.ReadAllText(GetLogPath(), Encoding.UTF8);
                foreach (var name in names)
                    text = text.Replace(name, MaskName(name));

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var form = new MultipartFormDataContent
                {
                    { new StringContent(chat), "chat_id" },
                    { new StringContent($"WetaxAuto v{version} 오류 로그"), "caption" },
                    { new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "document", $"error_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt" }
                };
                var response = await http.PostAsync($"{apiUrl}/bot{token}/sendDocument", form);
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                return json.RootElement.GetProperty("ok").GetBoolean();
            }
            catch (Exception) { return false; }
        }

        // 홍길동 → 홍*동, 김철 → 김*
        static string MaskName(string name) =>
            name.Length <= 1 ? name
            : name.Length == 2 ? name[0] + "*"
            : name[0] + new string('*', name.Length - 2) + name[name.Length - 1];
    }
}
