using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// The install check behind the title screen's start gate: whether the external chat service's folder
// exists and holds its runner or its config.
internal static class ServiceInstall
{
    public static bool NotInstalled(bool dirExists, bool hasRunBat, bool hasConfig)
    {
        // The folder must exist; either the runner or the config alone then counts as installed.
        return !dirExists || (!hasRunBat && !hasConfig);
    }

    // The message in Chinese, English and Korean.
    public static (string zh, string en, string ko) Text(string dir)
    {
        // All three tell the player to run the installer from the whole package rather than copy
        // plugin files.
        return (
            $"聊天服务还没安装（找不到 {dir}）。请先退出游戏，把下载包整个解压，运行里面的 Install.bat（中文包里叫「安装 Install.bat」），不要只拷插件文件；装好后重新打开游戏，在这里点「启动」。",
            $"The chat service isn't installed yet (can't find {dir}). Quit the game, unzip the whole download package and run Install.bat (don't just copy the plugin files); once it's installed, start the game again and press Start here.",
            $"대화 서비스가 아직 설치되지 않았습니다(찾을 수 없는 폴더: {dir}). 게임을 끈 뒤, 내려받은 압축 파일을 모두 풀고 “Install.bat”(패키지에 따라 “安装 Install.bat”)을 실행하세요. 플러그인 파일만 복사해서는 대화 서비스가 설치되지 않습니다. 설치가 끝나면 게임을 다시 켜고 여기서 “시작”을 누르세요.");
    }
}
