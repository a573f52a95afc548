/*
 * Collects one result per processed row: StartRow appends a new WetaxRowResult and returns it for
 * the caller to fill in, and the session's counts and filtered lists are recomputed from that list
 * on every read, so they reflect flags set after StartRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WetaxAutomation
{
    // ─────────────────────────────────────────────────────────────
    // 결과 데이터 모델
    // ─────────────────────────────────────────────────────────────

    public class WetaxRowResult
    {
        public int    RowIndex   { get; set; }
        public string Name       { get; set; } = "";
        public bool   Ok신고서   { get; set; }
        public bool   Ok납부서   { get; set; }
        public bool   NoButton   { get; set; }
        /// <summary>
        /// A row marked NoButton is never a failure, whatever its flags; otherwise, for example,
        /// Ok신고서 true and Ok납부서 false makes it one.
        /// </summary>
        public bool   IsFailure  => !NoButton && (!Ok신고서 || !Ok납부서);

        /// <summary>실패 원인 요약 문자열</summary>
        public string MissedSummary()
        {
            var missed = new List<string>();
            if (!Ok신고서) missed.Add("신고서");
            if (!Ok납부서) missed.Add("납부서");
            // Returns "" when both flags are set, or "신고서, 납부서" when both are false.
            return missed.Count > 0 ? string.Join(", ", missed) : "";
        }
    }

    public class WetaxSession
    {
        private readonly List<WetaxRowResult> _results = new();
        public IReadOnlyList<WetaxRowResult> Results => _results;

        public int SuccessCount => _results.Count(r => r.Ok신고서 && r.Ok납부서);
        public int FailCount    => _results.Count(r => r.IsFailure);
        public int NoBtnCount   => _results.Count(r => r.NoButton);

        public IEnumerable<WetaxRowResult> Failures => _results.Where(r => r.IsFailure);
        public IEnumerable<WetaxRowResult> NoBtnRows => _results.Where(r => r.NoButton);

        public WetaxRowResult StartRow(int index, string name)
        {
            var r = new WetaxRowResult { RowIndex = index, Name = name };
            _results.Add(r);
            return r;
        }

        public void Clear() => _results.Clear();
    }
}
