/*
 * Declares what the UI needs from an automation bot: settings and a trial limit it can change,
 * read-only browser, pause and session state, delegates the UI assigns to receive text, status,
 * error and trial-limit signals, and actions that open the browser, navigate, process rows, and
 * stop, pause or resume.
 */
using System;

namespace WetaxAutomation
{
    /// <summary>
    /// 자동화 봇 서비스 인터페이스.
    /// </summary>
    public interface IWetaxBotService : IDisposable
    {
        // ── 설정 ───────────────────────────────────────────────
        AppSettings Settings { get; set; }
        int TrialLimit       { get; set; }

        // ── 상태 ───────────────────────────────────────────────
        bool            IsBrowserOpen { get; }
        bool            IsPaused      { get; }
        /// <summary>
        /// Holds the per-row results; WetaxSession derives its success, failure and no-button
        /// counts from them.
        /// </summary>
        WetaxSession    Session       { get; }

        // ── UI 콜백 ───────────────────────────────────────────
        Action<string> Invoke_UI  { get; set; }
        Action<string> Invoke_Status { get; set; }
        Action         Invoke_Error  { get; set; }
        Action         Invoke_TrialLimitReached { get; set; }

        // ── 액션 ───────────────────────────────────────────────
        void StartBrowser();
        void GoToYangsodoPage(Action<string> log = null);
        void ProcessYangsodoTax(Action<string> log = null, Action<int, int> onProgress = null);
        void RequestStop();
        void Pause();
        void Resume();
    }
}
