namespace WetaxAutomation
{
    /// <summary>
    /// 버전 확인 결과. Message는 사용자에게 보일 안내(없으면 null), Latest는 서버가 알려준 최신 버전.
    /// </summary>
    public record VersionCheckResult(VersionStatus Status, string Message = null, string Latest = null);
}
