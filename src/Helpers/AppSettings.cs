using System.Text.Json;
using System.Text.Json.Serialization;

namespace WetaxAutomation.Helpers
{
    /// <summary>
    /// 사용자 설정 — 실행 파일 옆 settings.json에 저장된다. 파일에 없는 값은 기본값을 쓴다.
    /// </summary>
    public class AppSettings
    {
        static readonly string SettingsPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        // PDF 저장 루트 — 실제 저장 위치는 {SaveBaseFolder}\Wetax\{고객명}\
        public string SaveBaseFolder { get; set; } =
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // 문서 종류("신고서"/"납부서") → 파일명에서 이름 바로 뒤에 붙는 접미사
        public Dictionary<string, string> FileNameSuffixes { get; set; } = new()
        {
            ["신고서"] = "_신고서",
            ["납부서"] = "_납부서"
        };

        // 대기 시간 (ms) — 옵션 창의 [기본값으로 초기화]와 같은 값
        public int DelayPageLoad    { get; set; } = 2000;
        public int DelayPopupOpen   { get; set; } = 3000;
        public int DelayPopupRender { get; set; } = 2500;
        public int DelayAfterSave   { get; set; } = 5000;
        public int DelayShort       { get; set; } = 500;

        [JsonIgnore] public string DownloadFolder => Path.Combine(SaveBaseFolder, "Wetax");

        // 브라우저(OZ 뷰어)가 내려받은 PDF가 먼저 떨어지는 곳 — 사용자의 다운로드 폴더
        [JsonIgnore] public string OzSaveFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public string GetCustomerFolder(string name) => Path.Combine(DownloadFolder, name);

        public string GetFileName(string docType, string name) => name + FileNameSuffixes[docType];

        public static AppSettings Load()
        {
            AppSettings settings = null;
            try
            {
                if (File.Exists(SettingsPath))
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            }
            catch (Exception) { /* 손상된 설정 파일 → 기본값 */ }

            settings ??= new AppSettings();
            settings.FileNameSuffixes ??= new();
            foreach (var pair in new AppSettings().FileNameSuffixes)
                if (!settings.FileNameSuffixes.ContainsKey(pair.Key))
                    settings.FileNameSuffixes[pair.Key] = pair.Value;
            return settings;
        }

        public void Save() =>
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

        public string ToLogString() =>
            $"저장 폴더: {DownloadFolder}, 접미사: {string.Join("/", FileNameSuffixes.Values)}, " +
            $"대기(ms) 페이지 {DelayPageLoad} / 팝업 {DelayPopupOpen} / 렌더링 {DelayPopupRender} / " +
            $"저장 후 {DelayAfterSave} / 짧은 {DelayShort}";
    }
}
