using System.Text;

namespace WetaxAutomation
{
    /// <summary>
    /// 세션 기록 파일에 시각을 붙여 한 줄씩 덧붙인다. 기록보기(FormLogViewer)가 이 파일을 읽는다.
    /// </summary>
    public class LogService : ILogService
    {
        private readonly string _logFile;
        private readonly object _sync = new();

        public LogService(string logFile) => _logFile = logFile;

        public void Log(string message)
        {
            lock (_sync)
                File.AppendAllText(_logFile, $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
    }
}
