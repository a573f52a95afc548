using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WetaxAutomation
{
    /// <summary>
    /// Win32 대화상자(다른 이름으로 저장/열기) 제어 헬퍼
    ///
    /// 해상도/브라우저 스케일 설정 변경에 무관하게 작동하는 이유:
    /// - FindWindow : Windows가 창 이름으로 검색 (가변)
    /// - EnumChildWindows : 창 내부 컨트롤을 클래스명으로 검색 (가변)
    /// - SendMessage(WM_SETTEXT) : 파일명 입력창에 텍스트 직접 설정
    /// - PostMessage(BM_CLICK)   : 저장 버튼 비동기 클릭 (교착 방지)
    ///
    /// BM_CLICK을 PostMessage로 보내는 이유:
    ///   SendMessage는 우리 프로세스와 Chrome 프로세스 간 교착(deadlock)을 일으킴.
    /// </summary>
    static class Win32Helper
    {
        // ── 상수 선언 ──────────────────────────────────────────────
        private const uint BM_CLICK   = 0x00F5;
        private const uint WM_SETTEXT = 0x000C;

        // ── 저장 대화상자 창 이름 목록 ─────────────────────────────
        // Chrome이 사용하는 창 제목들 (인코딩 설정에 따라 다름)
        private static readonly string[] SaveDialogTitles = new[]
        {
            "다음 이름으로 프린터 출력 저장",
            "다른 이름으로 저장",
            "저장",
            "Save As",
            "Save Print Output As",
        };

        // ── EnumChildWindows 콜백 ──────────────────────────────────
        private delegate bool EnumChildProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string? lpszWindow);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr hwndParent, EnumChildProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        // ─────────────────────────────────────────────────────────────
        // 공개 메서드
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 저장 대화상자가 열릴 때까지 대기 후 파일명 입력 + 저장 버튼 클릭
        /// </summary>
        /// <param name="fullDestPath">저장할 전체 경로 (예: D:\PrintOut\202501_홍길동_0.pdf)</param>
        /// <param name="timeoutMs">대화상자 감지 최대 대기 시간(ms)</param>
        /// <param name="log">진단 로그 콜백</param>
        /// <returns>성공 여부</returns>
        internal static bool HandleSaveDialog(string fullDestPath, int timeoutMs, Action<string>? log)
        {
            // ① 저장 대화상자 창 핸들 획득 (폴링)
            IntPtr dlgHwnd = IntPtr.Zero;
            // The wait counts only the 200 ms sleeps, not the time spent searching, so the real
            // wait can run past timeoutMs. A timeoutMs of zero or less skips the search and
            // returns false.
            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 200)
            {
                // FindWindow matches the whole top-level title exactly, so titles are tried in
                // array order and the first open match wins.
                foreach (var title in SaveDialogTitles)
                {
                    dlgHwnd = FindWindow(null, title);
                    if (dlgHwnd != IntPtr.Zero)
                    {
                        log?.Invoke($"   [Win32] 저장 대화상자 감지: '{title}'");
                        // This break only leaves the title loop; the check below leaves the
                        // polling loop.
                        break;
                    }
                }
                if (dlgHwnd != IntPtr.Zero) break;
                System.Threading.Thread.Sleep(200);
            }

            if (dlgHwnd == IntPtr.Zero)
            {
                log?.Invoke($"   [Win32] 저장 대화상자 감지 실패 ({timeoutMs}ms 초과)");
                return false;
            }

            // ② 대화상자에 포커스 (대화상자를 전경으로 가져옴)
            SetForegroundWindow(dlgHwnd);
            // Gives the dialog time to come to the foreground before its controls are searched and
            // written to.
            System.Threading.Thread.Sleep(300);

            // ③ 파일명 Edit 컨트롤에 정확한 전체 경로 설정
            //    "ComboBoxEx32 > ComboBox > Edit" 또는 직접 Edit 컨트롤
            IntPtr fileNameHwnd = FindFilenameEdit(dlgHwnd, log);
            // Without the edit box nothing has been typed, and the dialog is left open for the
            // caller to deal with.
            if (fileNameHwnd == IntPtr.Zero)
            {
                log?.Invoke("   [Win32] 파일명 입력창 못 찾음");
                return false;
            }

            // 기존 텍스트 전체 교체
            SendMessage(fileNameHwnd, WM_SETTEXT, IntPtr.Zero, fullDestPath);
            // A full path in the file-name box makes the dialog save there, whatever folder it
            // currently shows.
            System.Threading.Thread.Sleep(200);
            log?.Invoke($"   [Win32] 파일명 설정: {fullDestPath}");

            // ④ 저장 버튼 찾기
            IntPtr saveBtnHwnd = FindSaveButton(dlgHwnd, log);
            // True means only that the click was posted; it does not confirm that the file was
            // written.
            if (saveBtnHwnd != IntPtr.Zero)
            {
                // PostMessage(비동기) — SendMessage(BM_CLICK)는 Chrome에서 교착 유발
                PostMessage(saveBtnHwnd, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                log?.Invoke("   [Win32] 저장 버튼 클릭");
                // PostMessage returns at once, so this pause lets the dialog act on the click
                // before the caller moves on.
                System.Threading.Thread.Sleep(500);
                return true;
            }

            // The path has already been typed, but the dialog stays open here.
            log?.Invoke("   [Win32] 저장 버튼 못 찾음");
            return false;
        }

        // ─────────────────────────────────────────────────────────────
        // 내부 유틸
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 파일명 입력(Edit) 컨트롤 핸들 검색
        /// </summary>
        private static IntPtr FindFilenameEdit(IntPtr dlgHwnd, Action<string>? log)
        {
            IntPtr found = IntPtr.Zero;
            // The enumeration covers all descendants and stops at the first plain Edit, or at the
            // first ComboBoxEx32 that holds a ComboBox with an Edit inside. A ComboBoxEx32 without
            // that chain is skipped, and the search goes on.
            EnumChildWindows(dlgHwnd, (hwnd, _) =>
            {
                var sb = new StringBuilder(256);
                GetClassName(hwnd, sb, 256);
                string cls = sb.ToString();
                if (cls == "Edit" || cls == "ComboBoxEx32")
                {
                    // Edit가 ComboBoxEx32 안에 있으면 내부 Edit를 찾는다
                    if (cls == "ComboBoxEx32")
                    {
                        IntPtr child = FindWindowEx(hwnd, IntPtr.Zero, "ComboBox", null);
                        if (child != IntPtr.Zero)
                            child = FindWindowEx(child, IntPtr.Zero, "Edit", null);
                        if (child != IntPtr.Zero) { found = child; return false; }
                    }
                    else
                    {
                        found = hwnd;
                        return false; // 첫 번째 Edit 발견 → 중단
                    }
                }
                return true;
            }, IntPtr.Zero);
            // Zero when no match was found.
            return found;
        }

        /// <summary>저장 버튼(저장(S) / Save) 핸들 검색</summary>
        private static IntPtr FindSaveButton(IntPtr dlgHwnd, Action<string>? log)
        {
            IntPtr found = IntPtr.Zero;
            // Matches on the control's visible text, so only the listed languages are found. The
            // first descendant whose caption matches wins.
            EnumChildWindows(dlgHwnd, (hwnd, _) =>
            {
                var sb = new StringBuilder(256);
                GetWindowText(hwnd, sb, 256);
                string txt = sb.ToString();
                // The raw caption keeps the '&' mnemonic marker, so "저장(&S)" and "&Save" are listed
                // next to "저장(S)" and "Save".
                if (txt == "저장(&S)" || txt == "저장(S)" || txt == "저장" || txt == "&Save" || txt == "Save")
                {
                    found = hwnd;
                    return false; // 중단
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }
}
