namespace WetaxAutomation
{
    /// <summary>
    /// 어떤 스레드에서든 안전하게 UI에 로그를 보낼 수 있는 인터페이스.
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Implementations must accept calls made from any thread.
        /// </summary>
        void Log(string message);
    }
}
