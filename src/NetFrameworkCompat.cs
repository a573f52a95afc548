using System.Runtime.CompilerServices;

namespace WetaxAutomation
{
    /// <summary>
    /// .NET Framework 4.8(및 Mono)에 없는 .NET 멤버를 같은 이름으로 제공 — 호출하는 줄은 그대로 둔다.
    /// </summary>
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    internal static class NetFrameworkCompat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Application)
        {
            /// <summary>
            /// net48에서 DPI 모드는 app.manifest로 정해지고 Mono(X11)에는 DPI 모드가 없어, 요청만 받고 false를 돌려준다.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox textBox)
        {
            /// <summary>
            /// 값은 보관하지만 net48/Mono의 TextBox는 안내 문구(placeholder)를 그리지 못한다.
            /// </summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
                set { Placeholders.Remove(textBox); Placeholders.Add(textBox, value); }
            }
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }
    }
}
