// Stands in for the fonts a Windows install carries, as the plugin's font search (/debug/font) finds
// them by family name: a Chinese UI family and a Korean one, each with Latin. Made known when the
// host's module loads, before the plugin or any screen is made.
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace FmLlm.Host;

static class InstalledFonts
{
    static IEnumerable<char> Range(int from, int to) => Enumerable.Range(from, to - from + 1).Select(c => (char)c);

    [ModuleInitializer]
    internal static void Install()
    {
        var latin = Range(0x20, 0x7E).ToList();
        FontAsset.InstallFamily("Microsoft YaHei UI", latin.Concat(Range(0x3000, 0x303F)).Concat(Range(0x4E00, 0x9FFF)).Concat(Range(0xFF00, 0xFFEF)));
        FontAsset.InstallFamily("Malgun Gothic", latin.Concat(Range(0x1100, 0x11FF)).Concat(Range(0x3130, 0x318F)).Concat(Range(0xAC00, 0xD7A3)));
    }
}
