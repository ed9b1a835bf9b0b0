/*
 * Drives the feedback block in the gear menu: it keeps the widgets in line with the shared _fb*
 * fields, shows the screenshot large, previews the log, and sends the feedback as a multipart
 * POST. Slow work (building the log, writing files, the HTTP post) runs in Task.Run. Each finished
 * task queues a Job on Runner.Jobs, so its result is applied on the game's thread. Every such task
 * carries a snapshot of _fbSession, and sends also carry _fbSendSeq, so a late result can tell
 * whether its panel was closed or reopened in the meantime. FeedbackStatus stores the status and
 * then calls RefreshFeedback, which redraws every widget from those fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using SIText = SI.UI.Text;

namespace FmLlm;

internal static partial class ChatPanel
{
    // ---------------- feedback block (inside the gear menu) ----------------

    static void RefreshFeedback()
    {
        // Nothing is drawn until the block exists. Each widget is also null-checked on its own
        // below, so a partly built block still refreshes.
        if (_fbBlock == null) return;
        try
        {
            // "Captured" means screenshot bytes are held. The checkbox shows ticked only when
            // there is a shot and it is wanted, and both checkboxes are locked while a send is
            // running.
            bool captured = _fbShot != null;
            SetCheck(_fbShotBox, captured && _fbWantShot, captured && !_fbSending);
            SetCheck(_fbLogBox, _fbWantLog, !_fbSending);
            // The line has three cases: a shot is held; this panel has already sent (explained by
            // SentShotLine); or no shot, with the reason from _fbShotNote in brackets when there
            // is one.
            if (_fbShotLabel != null)
                _fbShotLabel.text = captured
                    ? Lang.T("附上这张游戏截图", "Attach this screenshot")
                    : (_fbSentThis
                        ? SentShotLine()
                        : Lang.T("没有截图", "No screenshot") + (_fbShotNote.Length > 0 ? Lang.T("（" + _fbShotNote + "）", " (" + _fbShotNote + ")") : ""));

            if (_fbThumb != null)
            {
                // The thumbnail shows only when there is both a texture and bytes. A 1920x1080
                // shot gets 96*1080/1920 = 54 px. A 1080x1920 one would get 170.7, which is
                // clamped to 96. A zero width falls back to 54.
                if (_fbThumbTex != null && captured)
                {
                    // A vertical shot would be a thin strip at this width, so it's shown shorter instead.
                    float h = _fbShotW > 0 ? Mathf.Clamp(96f * _fbShotH / _fbShotW, 30f, 96f) : 54f;
                    _fbThumb.style.height = new StyleLength(h);
                    _fbThumb.style.backgroundImage = new StyleBackground(_fbThumbTex);
                    _fbThumb.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
                    // An unticked shot stays in view but dimmed, so the user still sees what they
                    // are leaving out.
                    _fbThumb.style.opacity = new StyleFloat(_fbWantShot ? 1f : 0.35f);
                }
                else _fbThumb.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
            }

            // This reflects the user's choice only. SendFeedback can still hold the shot back for
            // automated sends.
            bool withShot = captured && _fbWantShot;
            // The test-mode suffix is added after the language pick, so it appears in every
            // language.
            if (_fbNote != null)
                _fbNote.text = Lang.T(
                    "会发送：插件版本 " + Plugin.Version + "、你写的文字和联系方式"
                        + (withShot ? "、这张截图" : "")
                        + (_fbWantLog ? "、插件日志（含对话服务日志，也就是发给模型的提示词和回复；聊天栏最近的内容；其它插件的错误行。已尽量去掉密钥和电脑用户名，可以先点“查看将发送的日志”看全文）" : "")
                        + "。只发给作者本人，不公开。",
                    "What is sent: plugin version " + Plugin.Version + ", your text and contact"
                        + (withShot ? ", this screenshot" : "")
                        + (_fbWantLog ? ", the plugin's logs (they include the chat service's log, i.e. the prompts sent to the AI model and its replies, the chat column's recent lines and other plugins' error lines; keys and your Windows user name are removed as far as possible; \"View the log to send\" shows it all first)" : "")
                        + ". It goes to the author only and is never made public.",
                    "전송되는 내용: 플러그인 버전 " + Plugin.Version + ", 작성한 글과 연락처"
                        + (withShot ? ", 이 스크린샷" : "")
                        + (_fbWantLog ? ", 플러그인 로그(대화 서비스 로그, 즉 AI 모델에 보낸 프롬프트와 답변, 채팅 칼럼의 최근 내용, 다른 플러그인의 오류 줄이 포함됩니다. 키와 Windows 사용자 이름은 최대한 제거되며, \"보낼 로그 보기\"로 전체를 먼저 볼 수 있습니다)" : "")
                        + ". 작성자에게만 전달되며 공개되지 않습니다.")
                    + (FeedbackTestUa ? Lang.T("［测试模式：fm-llm-test］", " [test mode: fm-llm-test]") : "");

            // An empty status hides the label. The colour follows _fbStatusOk: null is muted (in
            // progress or neutral), true is green and false is orange.
            if (_fbStatusLabel != null)
            {
                _fbStatusLabel.text = _fbStatus;
                _fbStatusLabel.style.display = new StyleEnum<DisplayStyle>(_fbStatus.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None);
                _fbStatusLabel.style.color = new StyleColor(!_fbStatusOk.HasValue ? ChatLook.Muted
                    : _fbStatusOk.Value ? new Color(0.45f, 0.85f, 0.55f) : new Color(0.95f, 0.60f, 0.40f));
            }
            // The button is disabled and dimmed during a send. SendFeedback also returns early
            // while _fbSending is set, so a second click cannot start a parallel send.
            if (_fbSend != null)
            {
                _fbSend.text = _fbSending ? Lang.T("发送中…", "Sending…") : Lang.T("发送", "Send");
                _fbSend.SetEnabled(!_fbSending);
                _fbSend.style.opacity = new StyleFloat(_fbSending ? 0.5f : 1f);
            }
            // View is only dimmed, not disabled. ViewLog itself ignores clicks while a preview is
            // being built.
            if (_fbView != null) _fbView.style.opacity = new StyleFloat(_fbViewing ? 0.5f : 1f);
            // Once this panel has sent, Cancel reads Close, since nothing is left to cancel.
            if (_fbCancel != null) _fbCancel.text = _fbSentThis ? Lang.T("关闭", "Close") : Lang.T("取消", "Cancel");
            // This is forced because the label texts may have just changed length even if the
            // width hasn't.
            FitFeedbackLabels(true);
        }
        catch (Exception e) { Plugin.L.LogWarning("Feedback refresh: " + e.Message); }
    }

    // What the screenshot line says once the draft's message has already gone.
    static string SentShotLine()
    {
        // The value comes from shotFate in FeedbackDone. Anything unexpected, including null,
        // falls through to the plain "no screenshot" line.
        string s = _fbLastSendShot switch
        {
            "attached" => Lang.T("截图已随上一条发出", "The screenshot went with the last one"),
            "unticked" => Lang.T("上一条没附截图（没勾选）", "The last one went without the screenshot (unticked)"),
            "held" => Lang.T("上一条没附截图：发送来自调试接口，调试截图开关关着", "The last one went without the screenshot: sent through the debug bridge with its screenshot switch off"),
            _ => Lang.T("上一条没有截图", "The last one had no screenshot"),
        };
        return s;
    }

    // Sizes the labels from an estimate of their wrapped text, using the panel's own width (376 when it isn't
    // laid out yet). Unless forced, this only runs again when the width has actually changed.
    static void FitFeedbackLabels(bool force)
    {
        // 376 is the fallback. A laid-out panel 400 wide also yields 400 - 24 = 376.
        float w = 376f;
        try
        {
            // Before the first layout pass the width is NaN. Widths of 100 or less are treated as
            // not laid out yet, and a failing read keeps the fallback.
            float lw = _root?.layout.width ?? float.NaN;
            if (!float.IsNaN(lw) && lw > 100f) w = lw - 24f;
        }
        catch { }
        // Without force, a change under 1 px is skipped. _fbFitW remembers the width used last
        // time.
        if (!force && Math.Abs(w - _fbFitW) < 1f) return;
        _fbFitW = w;
        void Fit(Label l, float size, float lineH, bool squeezable)
        {
            if (l == null) return;
            // An empty label needs no height. The estimate wraps at 4 px less than the label
            // width.
            float need = string.IsNullOrEmpty(l.text) ? 0f : ChatLook.EstimateHeight(l.text, w - 4f, size, lineH);
            // Squeezable labels get their estimated height but may shrink to zero and clip. The
            // others only get a minimum height, so they can grow but never lose text.
            if (squeezable)
            {
                // The estimated height, but allowed to shrink and clip when space runs short.
                l.style.height = new StyleLength(need);
                l.style.minHeight = new StyleLength(0f);
                l.style.flexShrink = new StyleFloat(1f);
                l.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            }
            else l.style.minHeight = new StyleLength(need);
        }
        // The prompt and the privacy note are allowed to give way. The status and screenshot lines
        // are kept whole.
        Fit(_fbPrompt, 11f, 15f, true);
        Fit(_fbNote, 11f, 15f, true);
        Fit(_fbStatusLabel, 12f, 17f, false);
        if (_fbShotLabel != null) Fit(_fbShotLabel, 12f, 17f, false);
    }

    static void FeedbackStatus(string text, bool? ok)
    {
        // A null text becomes empty, which hides the status label. A null ok means the neutral
        // colour.
        _fbStatus = text ?? ""; _fbStatusOk = ok; RefreshFeedback();
    }

    // True while the focus is inside the feedback text or contact field.
    internal static bool FeedbackFocused()
    {
        try
        {
            // This walks up from the focused element through its parents, so focus on an inner
            // child of either field still counts. It compares the underlying Il2Cpp pointers
            // rather than the wrapper references.
            for (var f = _fbText?.focusController?.focusedElement?.TryCast<VisualElement>(); f != null; f = f.parent)
                if ((_fbText != null && f.Pointer == _fbText.Pointer)
                    || (_fbContact != null && f.Pointer == _fbContact.Pointer)) return true;
            // Any failure while walking counts as not focused.
            return false;
        }
        catch { return false; }
    }

    // ---------------- preview the exact thumbnail (click it) ----------------

    // The attached screenshot scaled to fit beside the panel, with a scrim placed behind the panel.
    // Any click closes it.
    static void ShowBig()
    {
        // It needs a thumbnail texture and a panel that is attached to a parent to overlay.
        if (_fbThumbTex == null || _root == null) return;
        var host = _root.hierarchy.parent;
        if (host == null) return;
        // Any previous overlay is closed first, so repeated clicks never stack two scrims.
        CloseBig();
        try
        {
            float vw = host.layout.width, vh = host.layout.height;
            // If the host isn't laid out yet, a 1680x945 area is assumed.
            if (float.IsNaN(vw) || vw < 200f) vw = 1680f;
            if (float.IsNaN(vh) || vh < 200f) vh = 945f;
            var pr = _root.layout;
            // The side of the panel (left or right) that has more room.
            var area = pr.x > vw / 2 ? new Rect(16f, 16f, pr.x - 32f, vh - 32f)
                                     : new Rect(pr.xMax + 16f, 16f, vw - pr.xMax - 32f, vh - 32f);
            // If the chosen side is narrower than 240 px, the whole host is used, and the picture
            // may then sit under the panel.
            if (area.width < 240f) area = new Rect(16f, 16f, vw - 32f, vh - 32f);   // panel spans the screen
            area.height -= 24f;                          // keep the caption below the picture on screen
            // The smaller ratio fits both sides, and Math.Max(1, …) avoids dividing by zero. A
            // 1920x1080 shot in a 1168x889 area gets min(0.608, 0.823) = 0.608, giving about
            // 1168x657.
            float s = (float)Math.Min(area.width / Math.Max(1, _fbShotW), area.height / Math.Max(1, _fbShotH));
            float w = _fbShotW * s, h = _fbShotH * s;
            var scrim = new VisualElement { name = "fmllm-feedback-big" };
            scrim.style.position = new StyleEnum<Position>(Position.Absolute);
            scrim.style.top = scrim.style.left = scrim.style.right = scrim.style.bottom = new StyleLength(0f);
            scrim.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.78f));
            var img = new VisualElement();
            var ist = img.style;
            ist.position = new StyleEnum<Position>(Position.Absolute);
            // The image is centred in the area, and the hint sits 6 px below its bottom edge at
            // the same left edge.
            ist.left = new StyleLength(area.x + (area.width - w) / 2f);
            ist.top = new StyleLength(area.y + (area.height - h) / 2f);
            ist.width = new StyleLength(w); ist.height = new StyleLength(h);
            ChatLook.Radius(ist, 8f);
            ist.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            ist.backgroundImage = new StyleBackground(_fbThumbTex);
            scrim.Add(img);
            var hint = ChatLook.Text(Lang.T("这就是会附上的截图 · 点任意处关闭", "This is the screenshot that would be attached · click anywhere to close"), 12f, ChatLook.Ink, false);
            hint.style.position = new StyleEnum<Position>(Position.Absolute);
            hint.style.left = new StyleLength(area.x + (area.width - w) / 2f);
            hint.style.top = new StyleLength(area.y + (area.height + h) / 2f + 6f);
            scrim.Add(hint);
            // A pointer press anywhere on the scrim closes it. Stopping propagation keeps that
            // click from also acting on whatever lies beneath.
            scrim.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
                new Action<PointerDownEvent>(e => { CloseBig(); e.StopPropagation(); })), TrickleDown.NoTrickleDown);
            // The wheel is swallowed in the trickle-down phase, so nothing behind the scrim
            // scrolls while it is open.
            scrim.RegisterCallback<WheelEvent>(DelegateSupport.ConvertDelegate<EventCallback<WheelEvent>>(
                new Action<WheelEvent>(e => e.StopImmediatePropagation())), TrickleDown.TrickleDown);
            // Inserting at the panel's own index puts the scrim before the panel in draw order, so
            // it lies behind the panel. If the panel isn't found, the scrim is appended.
            int at = host.hierarchy.IndexOf(_root);
            if (at < 0) host.hierarchy.Add(scrim); else host.hierarchy.Insert(at, scrim);
            _fbBig = scrim;
        }
        catch (Exception e) { Plugin.L.LogWarning("Feedback big picture: " + e.Message); }
    }

    static void CloseBig()
    {
        if (_fbBig == null) return;
        // A failed removal is ignored, and the reference is cleared either way, so CloseBig can be
        // called again freely.
        try { _fbBig.RemoveFromHierarchy(); } catch { }
        _fbBig = null;
    }

    // ---------------- the log they asked about, before it goes ----------------

    // Writes the log that would be sent to a file, off the main thread, and then opens it in the text editor.
    static void ViewLog()
    {
        FeedbackCore.LogInputs inp;
        // Only one preview is built at a time.
        if (_fbViewing) return;
        // The inputs are gathered on the game's thread. Only BuildLog and the file writes run on
        // the pool thread.
        try { inp = GatherLogInputs(); }
        catch (Exception e) { FeedbackStatus(Lang.T("整理日志失败：", "Couldn't put the log together: ") + e.Message, false); return; }
        _fbViewing = true;
        FeedbackStatus(Lang.T("正在整理日志…", "Putting the log together…"), null);
        string file = PreviewFile;
        // The session is snapshotted here so ViewLogDone can tell whether the panel was closed or
        // reopened meanwhile.
        int session = _fbSession;
        Task.Run(() =>
        {
            string error = null;
            int kb = 0;
            try
            {
                string text = FeedbackCore.BuildLog(inp);
                Directory.CreateDirectory(FeedbackDir);
                // The file is written as UTF-8 without a byte order mark.
                File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
                // The size is rounded up to whole KB: 1 byte and 1024 bytes both give 1, and 1025
                // bytes gives 2.
                kb = (System.Text.Encoding.UTF8.GetByteCount(text) + 1023) / 1024;
            }
            catch (Exception e) { error = e.Message; Plugin.L.LogWarning("Feedback view log: " + e.Message); }
            // A job is queued on both success and failure, so _fbViewing is always reset on the
            // game's thread.
            Runner.Jobs.Enqueue(new Job { Work = () => { ViewLogDone(file, session, kb, error); return null; } });
        });
    }

    // Runs on the game's thread. A preview that finished after the panel was closed deletes its file
    // instead of opening it.
    static void ViewLogDone(string file, int session, int kb, string error)
    {
        // The flag is cleared before the session check, so even a stale result frees the View
        // button.
        _fbViewing = false;
        // If the panel is closed or is a different session, the result is discarded and its file
        // deleted.
        if (!_fbOpen || session != _fbSession)
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            Plugin.L.LogInfo("Feedback: log preview finished after the panel closed; deleted");
            return;
        }
        if (error != null)
        {
            FeedbackStatus(Lang.T("打不开日志：", "Couldn't open the log: ") + error, false);
            return;
        }
        try
        {
            // UseShellExecute opens the file in whatever program the system associates with its
            // type.
            var psi = new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true };
            // Process.Start can return null here, which is why the pid is only logged when
            // present.
            using var proc = System.Diagnostics.Process.Start(psi);
            Plugin.L.LogInfo($"Feedback: log to send ({kb} KB) opened in the text editor" + (proc != null ? $" (pid {proc.Id})" : ""));
            FeedbackStatus(Lang.T(
                $"已用记事本打开将发送的日志（{kb} KB）：{file}。发送时会按当时的状态再整理一次；关掉面板时这个文件会删掉。",
                $"Opened the log to send ({kb} KB) in your text editor: {file}. Sending puts it together again as things are then; the file is deleted when the panel closes.",
                $"보낼 로그({kb} KB)를 텍스트 편집기로 열었습니다: {file}. 전송할 때는 그 시점의 상태로 다시 만들며, 이 파일은 창을 닫으면 삭제됩니다."), null);
        }
        catch (Exception e) { FeedbackStatus(Lang.T("打不开日志：", "Couldn't open the log: ") + e.Message + Lang.T("（文件在 " + file + "）", " (the file is " + file + ")", " (파일: " + file + ")"), false); }
    }

    // ---------------- sending ----------------

    static void SendFeedback()
    {
        // Only one send can run at a time.
        if (_fbSending) return;
        string text = (_fbText?.value ?? "").Trim();
        string contact = (_fbContact?.value ?? "").Trim();
        // After a successful send, pressing Send on an empty box does nothing instead of showing
        // the too-short error.
        if (_fbSentThis && text.Length == 0) return;
        // Too short or too long is refused up front.
        if (text.Length < 2)
        { FeedbackStatus(Lang.T("请至少写两个字，说说遇到了什么问题。", "Please write at least a few words about what went wrong."), false); return; }
        // The limits are counted in UTF-16 characters after Trim: 4000 for the text and 200 for
        // the contact.
        if (text.Length > 4000)
        { FeedbackStatus(Lang.T($"太长了：最多 {4000} 字（现在 {text.Length} 字）。", $"Too long: at most {4000} characters (now {text.Length}).", $"너무 깁니다: 최대 {4000}자입니다 (현재 {text.Length}자)."), false); return; }
        if (contact.Length > 200)
        { FeedbackStatus(Lang.T($"联系方式太长了：最多 {200} 字。", $"The contact is too long: at most {200} characters.", $"연락처가 너무 깁니다: 최대 {200}자입니다."), false); return; }

        bool withShot = _fbWantShot && _fbShot != null;
        // An automated send (a job, the debug bridge, or a changed address) carries no screenshot
        // unless Debug.AllowScreenshot is on.
        bool automated = Runner.InJob || InputSim.AimedAtFeedback || FeedbackUrlOverride.Length > 0;
        // The shot is held back only when it would otherwise go, the send is automated, and
        // Debug.AllowScreenshot is off.
        bool shotHeld = withShot && automated && !Plugin.AllowScreenshot.Value;
        if (shotHeld) { withShot = false; Plugin.L.LogWarning("Feedback: sent through the debug bridge (or to a changed address) with Debug.AllowScreenshot off: screenshot not attached"); }
        FeedbackCore.LogInputs inp = null;
        if (_fbWantLog)
        {
            // A failure here doesn't stop the send. The log then carries a single header line
            // saying why collecting failed.
            try { inp = GatherLogInputs(); }
            catch (Exception e) { Plugin.L.LogWarning("Feedback log inputs: " + e.Message); inp = new FeedbackCore.LogInputs { Header = { "collecting failed: " + e.Message } }; }
        }
        // Everything the task needs is copied into locals on the game's thread, so the background
        // code never reads the _fb* fields.
        byte[] shot = withShot ? _fbShot : null;
        string shotType = _fbShotType;

        string version = Plugin.Version, uiLang = Lang.Ui, gameLang = Lang.Game, url = FeedbackUrl, ua = FeedbackUa;
        // Each send gets a new number. FeedbackDone compares it against the latest number to spot
        // superseded results.
        int seq = ++_fbSendSeq;
        int session = _fbSession;
        // The four fates are: attached, held (blocked as automated), unticked (a shot existed but
        // wasn't wanted) and none.
        string shotFate = shot != null ? "attached" : (shotHeld ? "held" : (_fbShot != null ? "unticked" : "none"));
        // This is set before FeedbackStatus, so the refresh it triggers already shows Sending… and
        // the disabled button.
        _fbSending = true;
        FeedbackStatus(Lang.T("正在发送…（最多等 60 秒）", "Sending… (up to 60 seconds)") + (shotHeld ? Lang.T("截图没附上：这次发送来自调试接口，调试截图开关关着。", " The screenshot is not attached: this send came through the debug bridge and its screenshot switch is off.") : ""), null);
        Plugin.L.LogInfo($"Feedback: sending #{seq} to {url} as {ua}: {text.Length} chars, screenshot {(shot == null ? "no" : shot.Length + " bytes")}, log {(inp != null ? "yes" : "no")}");

        Task.Run(async () =>
        {
            int logBytes = 0, total = 0;
            FeedbackCore.Result r;
            byte[] body = null;
            string boundary = null;
            try
            {
                // The feedback text passes through RedactSecrets. The contact field is sent
                // unchanged.
                var fields = new List<KeyValuePair<string, string>>
                {
                    new("text", FeedbackCore.RedactSecrets(text)),
                    new("contact", contact),
                    new("version", version),
                    new("source", "game"),                  // sent from inside the game
                    new("lang", uiLang),
                    new("game_lang", gameLang),
                };
                var files = new List<FeedbackCore.FilePart>();
                if (shot != null)
                    files.Add(new FeedbackCore.FilePart
                    {
                        Name = "image",
                        FileName = shotType == "image/png" ? "screenshot.png" : "screenshot.jpg",
                        ContentType = shotType,
                        Data = shot,
                    });
                if (inp != null)
                {
                    byte[] logb = System.Text.Encoding.UTF8.GetBytes(FeedbackCore.BuildLog(inp));
                    logBytes = logb.Length;
                    files.Add(new FeedbackCore.FilePart { Name = "log", FileName = "log.txt", ContentType = "text/plain; charset=utf-8", Data = logb });
                }
                boundary = FeedbackCore.NewBoundary();
                body = FeedbackCore.BuildMultipart(boundary, fields, files);
                total = body.Length;
            }
            catch (Exception e)
            {
                // A failure while building the body is reported with Kind "prep" and zero byte
                // counts, and the return skips the POST.
                r = new FeedbackCore.Result { Kind = "prep", Error = e.GetType().Name + ": " + e.Message };
                Plugin.Err("Feedback: putting it together failed", e);
                // This is copied into its own local so the queued closure captures that fixed
                // value.
                var failed = r;
                Runner.Jobs.Enqueue(new Job { Work = () => { FeedbackDone(failed, seq, session, 0, 0, text, shotFate); return null; } });
                return;
            }
            // The post runs on the pool thread with a 60-second timeout. Only its result is handed
            // back to the game's thread.
            r = await FeedbackCore.Post(url, ua, body, boundary, TimeSpan.FromSeconds(60));
            var res = r;
            int lbytes = logBytes, tbytes = total;
            Runner.Jobs.Enqueue(new Job { Work = () => { FeedbackDone(res, seq, session, lbytes, tbytes, text, shotFate); return null; } });
        });
    }

    // Runs on the game's thread. Knows which send this is, and whether the panel it was aimed at is still
    // the one that is open.
    static void FeedbackDone(FeedbackCore.Result r, int seq, int session, int logBytes, int total, string sentText, string shotFate)
    {
        // ReplyFor weighs this send's number and session against the current ones. On Drop,
        // nothing is touched, not even _fbSending, which belongs to a newer send.
        var reply = FeedbackCore.ReplyFor(seq, _fbSendSeq, session, _fbSession);
        if (reply == FeedbackCore.Reply.Drop) return;
        _fbSending = false;
        // Full means the same panel session is still showing. Any other non-Drop reply is reported
        // as "the earlier one".
        bool panelKept = reply == FeedbackCore.Reply.Full;
        Plugin.L.LogInfo($"Feedback #{seq}: {r.Kind} (HTTP {r.Status}) id '{r.Id}' error '{r.Error}'; sent {total} bytes, log {logBytes}, screenshot {shotFate}{(panelKept ? "" : "; the panel was reopened since")}");
        string shotLine = shotFate == "held" ? Lang.T("截图没附上：这次发送来自调试接口，调试截图开关关着。", " The screenshot was not attached: sent through the debug bridge with its screenshot switch off.") : "";
        if (r.Ok)
        {
            _fbLastId = r.Id;
            Metrics.Count("feedback_sent", 1);
            // The current text (or the saved draft when the field is absent) is passed on.
            // ClearAfterSuccess then decides whether clearing would wipe anything typed after
            // sending.
            string now = _fbText != null ? SafeValue(_fbText) : _fbDraft;
            if (FeedbackCore.ClearAfterSuccess(reply, now, sentText))
            {
                _fbDraft = "";
                try { if (_fbText != null) { _fbText.value = ""; _fbText.SelectRange(0, 0); } }
                catch { }
            }
            // Only the panel that sent the message switches to its sent state: the Close button
            // and the SentShotLine text.
            if (panelKept)
            {
                // This panel sent it.
                _fbSentThis = true;
                _fbLastSendShot = shotFate;
                DropShot();
                FeedbackStatus(Lang.T("已发送，编号 " + r.Id + "。谢谢！作者会看到这条反馈。", "Sent, number " + r.Id + ". Thank you! The author will read it.", "전송했습니다. 번호 " + r.Id + ". 감사합니다! 작성자가 읽어 보겠습니다.") + shotLine, true);
            }
            else FeedbackStatus(Lang.T("之前那条反馈已发送，编号 " + r.Id + "。", "The earlier feedback was sent, number " + r.Id + ".", "앞서 보낸 피드백이 전송되었습니다. 번호 " + r.Id + ".") + shotLine, true);
        }
        else
            FeedbackStatus((panelKept ? "" : Lang.T("之前那条：", "The earlier one: ")) + FeedbackCore.FailText(r, Lang.T), false);
        // If the panel is closed, a flag records that a result arrived in the meantime.
        if (!_fbOpen) _fbResultWhileClosed = true;
    }

    static string ServiceVersion()
    {
        // A missing version.txt reads as "dev (no version.txt)". A read error returns the message
        // prefixed with "? " instead of throwing.
        try { string p = Path.Combine(Plugin.ServiceDir.Value, "version.txt"); return File.Exists(p) ? File.ReadAllText(p).Trim() : "dev (no version.txt)"; }
        catch (Exception e) { return "? " + e.Message; }
    }
}
