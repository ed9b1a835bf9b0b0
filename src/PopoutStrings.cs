/*
 * Supplies the player-facing text for moving the chat out of the game into a window of its own and
 * back again. It covers status lines, the pop-out button and its tooltip, and a keyed set of
 * labels for the separate window. Each member picks its text through Lang.T, passing Chinese,
 * English and, for most, Korean in that order. Nothing is cached: every property read and every
 * Window call asks Lang.T again.
 */
using System.Collections.Generic;

namespace FmLlm;

internal static class PopoutStrings
{
    /// <summary>
    /// Being expression-bodied, this returns whatever Lang.T picks at the moment of each read, not
    /// a value fixed when the class first loads.
    /// </summary>
    internal static string Button
        => Lang.T("弹出", "Pop out", "창 분리");

    /// <summary>
    /// Names the same two ways back, the bottom-right button and F8, as Out does, so a change to
    /// either control means editing both texts.
    /// </summary>
    internal static string ButtonTip
        => Lang.T("弹出到窗口外：把聊天栏变成游戏窗口外面的一个单独窗口（窗口模式很好用）；点右下角的按钮或按 F8 收回。",
                  "Pop out: moves the chat into a window of its own outside the game window (handy in windowed mode). The button at the bottom right, or F8, brings it back.",
                  "창 분리: 채팅을 게임 창 밖의 별도 창으로 옮깁니다(게임이 창 모드일 때 편리합니다). 오른쪽 아래 버튼이나 F8을 누르면 게임 창에 다시 합쳐집니다.");

    internal static string Tag
        => Lang.T("聊天在外部窗口 · 收回", "Chat is in its own window · bring back", "채팅이 별도 창에 있음 · 합치기");

    /// <summary>
    /// NoService covers a chat service that is not running at all. OldService covers a service that
    /// runs but cannot pop out, so each case gets its own remedy.
    /// </summary>
    internal static string NoService
        => Lang.T("（对话服务没在运行，没法弹出：先到 偏好 →「AI 插件」→「服务状态」点「启动」）",
                  "(The chat service is not running, so the chat can't pop out: Preferences → \"AI Plugin\" → \"Service\" → \"Start\")",
                  "(대화 서비스가 실행 중이 아니어서 창을 분리할 수 없습니다: 환경 설정 → “AI 플러그인” → “서비스 상태” → “시작”을 누르세요)");

    /// <summary>
    /// Here the remedy is to close the running service's window before pressing Start, so that a
    /// new service replaces the old one.
    /// </summary>
    internal static string OldService
        => Lang.T("（正在运行的对话服务太旧，不支持弹出：关掉它的窗口，再点「启动」用新版）",
                  "(The running chat service is too old to pop out: close its window, then press \"Start\" for the new one)",
                  "(실행 중인 대화 서비스가 너무 오래되어 분리를 지원하지 않습니다: 대화 서비스 창을 닫고 “시작”을 눌러 새 버전을 실행하세요)");

    internal static string Opening
        => Lang.T("（正在打开外部聊天窗口……）", "(Opening the chat window…)", "(별도 채팅 창을 여는 중…)");

    internal static string Out
        => Lang.T("（聊天栏在外部窗口里了：点右下角的按钮，或按 F8，收回到游戏里）",
                  "(The chat is in its own window now: the button at the bottom right, or F8, brings it back)",
                  "(채팅을 별도 창으로 옮겼습니다: 오른쪽 아래 버튼이나 F8을 누르면 게임 창에 다시 합쳐집니다)");

    internal static string Back
        => Lang.T("（外部聊天窗口关了，聊天栏回到游戏里）",
                  "(The chat window was closed: the chat is back in the game)",
                  "(별도 채팅 창이 닫혀 채팅이 게임 안으로 돌아왔습니다)");

    /// <summary>
    /// One message covers two causes, a silent service or a browser window that failed to open,
    /// without saying which one happened.
    /// </summary>
    internal static string Failed
        => Lang.T("（没能打开外部聊天窗口：对话服务没有回应，或打不开浏览器窗口；聊天栏还在游戏里）",
                  "(Could not open the chat window: the service did not answer or the browser window did not open; the chat stays in the game)",
                  "(별도 채팅 창을 열지 못했습니다: 대화 서비스가 응답하지 않았거나 브라우저 창이 열리지 않았습니다. 채팅은 게임 안에 그대로 있습니다)");

    /// <summary>
    /// The same wording appears under the "exclusive" key in Window: here in parentheses as a
    /// status line, there as a plain sentence, so a change to one should be copied to the other.
    /// </summary>
    internal static string Exclusive
        => Lang.T("（游戏是全屏：切到聊天窗口时游戏会缩到任务栏，但仍在运行。想边看边聊，到游戏的 偏好 里把「模式」改成「窗口化」）",
                  "(The game is in Fullscreen: it shrinks to the taskbar while you use the chat window but keeps running. To see both, set \"Mode\" to \"Windowed\" in the game's Preferences)",
                  "(게임이 전체화면 모드입니다: 채팅 창을 쓰는 동안 게임이 작업 표시줄로 내려가지만 계속 실행됩니다. 게임을 보면서 대화하려면 환경 설정에서 “창 모드”로 바꾸세요)");

    /// <summary>
    /// Builds a new dictionary on each call, so callers can change their copy without affecting
    /// later calls. Values are typed object, but every value shown here is a string.
    /// </summary>
    internal static Dictionary<string, object> Window()
    {
        // Some entries, such as send, contract, end, busy, title and svcBusy's neighbours send and
        // contract, pass only Chinese and English, so their Korean text depends on how Lang.T
        // handles the missing third argument.
        return new Dictionary<string, object>
        {
            ["send"] = Lang.T("发送", "Send"),
            ["contract"] = Lang.T("发合同", "Send contract"),
            ["end"] = Lang.T("结束谈话", "End talk"),
            ["to"] = Lang.T("说给", "To", "대상"),
            ["back"] = Lang.T("收回到游戏里", "Back to the game", "게임 창에 합치기"),
            ["busy"] = Lang.T("正在帮你操作游戏，请稍候……", "Working in the game, one moment…"),
            ["placeholder"] = Lang.T("说点什么……（回车发送）", "Say something… (Enter sends)", "내용 입력… (Enter로 전송)"),
            ["svcDown"] = Lang.T("对话服务没在运行：到游戏的 偏好 →「AI 插件」点「启动」",
                                 "The chat service is not running: Preferences → \"AI Plugin\" → \"Start\" in the game",
                                 "대화 서비스가 실행 중이 아닙니다: 게임의 환경 설정 → \"AI 플러그인\" → \"시작\"을 누르세요"),
            ["svcBusy"] = Lang.T("对话服务在忙，多半在等模型回答",
                                 "The chat service is busy, most likely waiting for the model",
                                 "대화 서비스가 작업 중입니다. 아마 모델의 답을 기다리고 있습니다"),
            ["exclusive"] = Lang.T("游戏是全屏：切到这里时游戏会缩到任务栏，但仍在运行。想边看边聊，到游戏的 偏好 里把「模式」改成「窗口化」。",
                                   "The game is in Fullscreen: it shrinks to the taskbar while you are here but keeps running. To see both, set \"Mode\" to \"Windowed\" in the game's Preferences.",
                                   "게임이 전체화면 모드입니다: 이 창으로 오면 게임이 작업 표시줄로 내려가지만 계속 실행됩니다. 게임을 보면서 대화하려면 게임의 환경 설정에서 “창 모드”로 바꾸세요."),
            ["blocked"] = Lang.T("还不知道你在跟谁说话：先在游戏里打开球员页点「私下谈谈」或按 F8，再发。",
                                 "I don't know who you are talking to yet: open the player's page in the game and press \"Private chat\" or F8, then send.",
                                 "아직 누구와 대화 중인지 모릅니다: 게임에서 선수 페이지를 열고 \"일대일 대화\"를 누르거나 F8을 누른 뒤 보내세요."),
            ["title"] = Lang.T("私下谈谈", "Private chat"),
            ["hint"] = Lang.T("回车发送 · Shift+回车换行", "Enter to send · Shift+Enter for a new line", "Enter로 전송 · Shift+Enter로 줄바꿈"),
            ["quickHead"] = Lang.T("快捷回复 · 点一下就发出去", "Quick replies · click one to send it", "빠른 답장 · 누르면 바로 전송됩니다"),
            ["edit"] = Lang.T("改", "Edit", "수정"),
            ["editTip"] = Lang.T("放进输入框，改一改再发", "Put it in the input box and change it before sending", "입력창에 넣고 고친 뒤 보냅니다")
        };
    }
}
