/*
 * Issues and verifies a license tied to one machine's network address. GenerateLicense joins the
 * MAC, customer and optional expiry date with newlines, Base64-encodes the result and appends an
 * HMAC-SHA256 signature of the same plain text. Check reverses this: it recomputes the signature
 * and rejects any mismatch, then checks expiry, then checks that the MAC matches GetMacAddress.
 * With no file it returns the trial count and no error; a valid license returns the customer with
 * a trial count of 0.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace WetaxAutomation
{
    /// <summary>
    /// license.dat 발급(키젠)과 확인. 내용: Base64(MAC\n구매자\n만료일yyyyMMdd) + "." + HMAC-SHA256 서명.
    /// 어느 필드를 고쳐도 서명이 맞지 않는다.
    /// </summary>
    public static class LicenseManager
    {
        // license.dat이 없을 때(체험판) 처리할 수 있는 건수
        public const int TrialLimit = 5;

        public static readonly string LicensePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");

        const string SignKey = "WetaxAuto_License_HMAC_v1";

        // 이 PC의 MAC 주소 (AA-BB-CC-DD-EE-FF) — 버전 블랙리스트와 같은 형식
        public static string GetMacAddress()
        {
            // Takes the first interface, in the order the system lists them, that is up, not
            // loopback and has a 6-byte address.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.OperationalStatus == OperationalStatus.Up &&
                n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            return nic == null ? ""
                : string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        public static string GenerateLicense(string mac, string customer, DateTime? expiry)
        {
            // A null expiry leaves the third field empty, which Check treats as no expiry, e.g.
            // "AA-BB-CC-DD-EE-FF\nX\n" versus "...\nX\n20301231".
            string payload = string.Join("\n", mac, customer, expiry?.ToString("yyyyMMdd") ?? "");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Sign(payload);
        }

        /// <summary>
        /// 파일이 없으면 체험판(TrialLimit), 있으면 변조 → 만료 → 다른 PC 순으로 확인한다.
        /// Error가 null이 아니면 그 사유로 시작하지 않는다.
        /// </summary>
        public static (string Customer, int TrialLimit, string Error) Check(string path)
        {
            if (!File.Exists(path)) return ("", TrialLimit, null);

            string[] fields;
            try
            {
                var parts   = File.ReadAllText(path).Trim().Split('.');
                var payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                fields = payload.Split('\n');
                // A file without a '.' gives one part and is rejected; bad Base64 is caught below
                // as FormatException.
                if (parts.Length != 2 || fields.Length != 3 || parts[1] != Sign(payload))
                    fields = null;
            }
            catch (FormatException) { fields = null; }

            if (fields == null)
                return ("", 0, "라이선스 파일이 손상되었거나 변조되었습니다.\n구매처에 문의해주세요.");

            // The comparison is strict, so a license whose expiry date is today still passes.
            if (fields[2].Length > 0 &&
                DateTime.ParseExact(fields[2], "yyyyMMdd", null) < DateTime.Today)
                return ("", 0, $"라이선스가 만료되었습니다. (만료일: {fields[2]})\n구매처에 문의해주세요.");

            if (NormalizeMac(fields[0]) != NormalizeMac(GetMacAddress()))
                return ("", 0, "이 PC에 발급된 라이선스가 아닙니다.\n구매처에 이 PC의 MAC 주소를 알려주세요.");

            return (fields[1], 0, null);
        }

        // AA:BB:.. 와 aa-bb-.. 를 같게 본다
        static string NormalizeMac(string mac) => mac.Trim().ToUpperInvariant().Replace(':', '-');

        static string Sign(string payload)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SignKey));
            // Base64 output never contains '.', so Split('.') in Check yields exactly two parts
            // for a genuine file.
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }
    }
}
