using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

internal static partial class ChatPanel
{
    // Why a direct talk didn't go through, as a line for the chat; when it was a
    // send, the line also says the typed text is still in the box.
    private static string DirectWhyText(string why, string name, bool sending)
    {
        // The English and Korean texts end in a space because they are spliced straight before the
        // next sentence; the Chinese one needs none.
        var kept = sending ? Lang.T("你打的字还在输入框里。", "What you typed is still in the box. ", "입력한 글은 입력창에 남아 있습니다. ") : "";
        // Any reason not listed falls to the last arm, which shows the raw code so an unknown
        // reason still reaches the player.
        return why switch
        {
            "kind" => Lang.T($"（{name}不能直接聊：直接聊只对球员和职员开放）", $"({name} can't be talked to directly: direct talks are only for players and staff)", $"({name} 님과는 직접 대화할 수 없습니다: 직접 대화는 선수나 스탭과만 할 수 있습니다)"),
            "service" => Lang.T($"（连上的对话服务版本较旧，不认直接聊。{kept}更新插件和对话服务后再试；在球员页点「私下谈谈」照常能用）", $"(The chat service that is connected is older and doesn't know direct talks. {kept}Update the plugin and the chat service; \"Private chat\" on a player's page works as usual)", $"(연결된 대화 서비스가 이전 버전이라 직접 대화를 지원하지 않습니다. {kept}플러그인과 대화 서비스를 업데이트하세요. 선수 페이지의 “일대일 대화”는 평소대로 쓸 수 있습니다)"),
            "gone" => Lang.T($"（读不到{name}的资料（刚读档或插件在重建人物索引时常见）。{kept}过一会儿再试）", $"(Can't read {name}'s details (usual right after a load, or while the plugin rebuilds its index). {kept}Try again in a moment)", $"({name} 님의 정보를 읽을 수 없습니다 (저장 파일을 막 불러왔거나 플러그인이 색인을 다시 만드는 중일 때 흔합니다). {kept}잠시 후 다시 시도하세요)"),
            "name" or "uid" or "index" => Lang.T($"（{name}的资料对不上了（游戏里这条记录可能已经是别人）：这次不发。{kept}在名单里重新点他再聊）", $"({name}'s details no longer match (that record in the game may be someone else now): not sent. {kept}Click him in the list again to talk)", $"({name} 님의 정보가 더 이상 일치하지 않습니다 (게임의 그 기록이 다른 사람일 수 있습니다): 이번 말은 보내지 않았습니다. {kept}명단에서 그 사람을 다시 눌러 대화하세요)"),
            "noident" => Lang.T($"（{name}是以前谈过的人，旧记录里没有能核对身份的信息，不能直接聊：先去他的页面点「私下谈谈」聊一次，之后就能从名单直接聊）", $"({name} is someone you talked to before, and the old record has nothing to check who he is, so no direct talk: open his page and press \"Private chat\" once, after that you can talk to him straight from the list)", $"({name} 님은 예전에 대화한 사람이지만, 옛 기록에는 누구인지 확인할 정보가 없어 직접 대화할 수 없습니다. 먼저 그 사람의 페이지에서 “일대일 대화”를 눌러 한 번 대화해 주세요. 그다음부터는 명단에서 바로 대화할 수 있습니다)"),
            "memmismatch" => Lang.T($"（{name}是以前谈过的人，但记录里他的名字或生日和游戏里现在这个人对不上（存档可能换过，同一个编号变成了别人），不能直接聊：先去他的页面点「私下谈谈」聊一次，会重新记下他的身份，之后就能从名单直接聊）", $"({name} is someone you talked to before, but the name or birth date in the record doesn't match the person the game has under that number now (the save may have been changed), so no direct talk: open his page and press \"Private chat\" once, which records who he is again, after that you can talk to him straight from the list)", $"({name} 님은 예전에 대화한 사람이지만, 기록에 적힌 이름이나 생일이 게임에서 지금 같은 번호로 등록된 사람과 일치하지 않습니다 (저장 파일이 바뀌었을 수 있습니다). 그래서 직접 대화할 수 없습니다. 먼저 그 사람의 페이지에서 “일대일 대화”를 눌러 한 번 대화해 주세요. 그러면 그 사람의 정보가 다시 기록되고, 그다음부터는 명단에서 바로 대화할 수 있습니다)"),
            "self" => Lang.T("（这是你自己，没有人可以聊）", "(That is you: there is nobody to talk to)", "(감독님 본인입니다: 대화할 상대가 없습니다)"),
            "gen" => Lang.T($"（读档了：和{name}的直接聊已结束。{kept}在名单里再点他）", $"(A save was loaded: the direct talk with {name} has ended. {kept}Click him in the list again)", $"(게임을 불러왔습니다: {name} 님과의 직접 대화가 끝났습니다. {kept}다시 대화하려면 명단에서 그 사람을 누르세요)"),
            "epoch" => Lang.T($"（人控经理换了：和{name}的直接聊已结束，这句没有发出去。{kept}名单会按新经理重新读；要聊，在名单里再点人）", $"(The human manager changed: the direct talk with {name} has ended and this line was not sent. {kept}The list is read again for the new manager; to talk, click someone in it)", $"(조작하는 감독이 바뀌었습니다: {name} 님과의 직접 대화가 끝났고 이번 말은 보내지 않았습니다. {kept}명단은 새 감독 기준으로 다시 불러옵니다. 대화할 사람을 명단에서 다시 누르세요)"),
            _ => Lang.T($"（和{name}的直接聊这次不行：{why}）", $"(No direct talk with {name} now: {why})", $"({name} 님과 지금은 직접 대화할 수 없습니다: {why})"),
        };
    }

    // The direct talk in progress, or null when there is none.
    private static Dictionary<string, object?>? DirectState()
        => _direct == null ? null : new Dictionary<string, object?>
        {
            ["uid"] = _direct.Uid,
            ["kind"] = _direct.Kind,
            ["name"] = _direct.Name,
            ["index"] = _direct.Index,
            ["gen"] = _direct.Gen,
            ["active"] = DirectNow,
            ["segment"] = _segBound != null,
        };

    private static string FeedbackUa => (FeedbackTestUa ? "fm-llm-test/" : "fm-llm/") + Plugin.Version;
    /// <summary>
    /// A non-empty override always wins. TrimEnd keeps a base that ends in '/' from producing a
    /// double slash before "feedback".
    /// </summary>
    private static string FeedbackUrl => FeedbackUrlOverride.Length > 0
        ? FeedbackUrlOverride
        : Plugin.UpdateUrl.Value.TrimEnd('/') + "/feedback";
    private static string FeedbackDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "FM-LLM", "feedback");
    private static string PreviewFile => Path.Combine(FeedbackDir, "log-to-send.txt");

    // The header link, at the header links' size.
    private static Button FeedbackButton()
    {
        // While BusyBlock reports busy, the click does nothing.
        var b = ChatLook.Pill(Lang.T("反馈", "Feedback"), () => { if (BusyBlock()) return; RequestFeedback("chat"); }, UnityEngine.Color.clear, UnityEngine.Color.clear, size: HeadLinkSize, radius: 13);
        ChatLook.TextStyle(b); b.name = "fmllm-feedback"; HeadLinkStyle(b);
        return b;
    }

    private static void AttachFeedback(VisualElement root, VisualElement head)
    {
        // Drafts are saved before the block is rebuilt, so text typed into the old fields survives
        // the rebuild.
        try { if (_fbText != null) _fbDraft = _fbText.value ?? ""; } catch { }
        try { if (_fbContact != null) _fbContactDraft = _fbContact.value ?? ""; } catch { }
        CloseBig();
        _fbHidden.Clear();
        // -1 forces the label fit to run again against the new head.
        _fbHead = head; _fbFitW = -1;
        // -1 never equals a real length, so the next FitFeedbackText recomputes the height.
        _fbTextLen = -1;
        _fbBlock = BuildFeedbackBlock();
        root.Add(_fbBlock);
        if (_fbOpen) { ApplyFeedbackMode(root); RefreshFeedback(); }   // rehydrate after a head rebuild
    }

    // Closes the feedback panel if it is open; false when it wasn't.
    private static bool CloseFeedbackInstead()
    {
        if (!_fbOpen) return false;
        CloseFeedback();
        return true;
    }

    // ---- the screenshot ----
    internal static void RequestFeedback(string from)
    {
        // The box is open: the chat's link closes it again; from elsewhere the
        // chat column is shown.
        if (_fbOpen)
        {
            // From the chat the link toggles; from anywhere else an open panel only brings the
            // column back.
            if (from == "chat") CloseFeedback();
            else Show(true);
            return;
        }
        // A capture already on the way is not asked for twice.
        if (_fbShotPending != null || _fbCaptureFrame >= 0) return;
        // Taken at the click, before the settings tab hides for the capture.
        _fbLayoutAtClick = LayoutAtClick();
        _fbFrom = from;
        // Any earlier picture goes before a new capture starts, so two never overlap.
        DropShot();
        _fbShotNote = "";
        // Clicks through the job runner or the input simulator count as debug clicks.
        var debug = Runner.InJob || InputSim.AimedAtFeedback;
        if (debug && !Plugin.AllowScreenshot.Value)
        {
            // The debug bridge's own screenshot switch is off: open without one
            // rather than take a picture the player didn't ask for.
            _fbShotNote = Lang.T("这次点击来自调试接口，调试截图开关关着，没有截图；自己再点一次“反馈”就有", "this click came through the debug bridge and its screenshot switch is off, so no screenshot; click \"Feedback\" yourself to get one");
            Plugin.L.LogWarning("Feedback: opened through the debug bridge with Debug.AllowScreenshot off: no screenshot");
            OpenFeedback();
            return;
        }
        SettingsTab.HideForScreenshot(true);
        // The capture waits one frame so the hidden settings tab is gone from the rendered screen.
        // A value of 0 or more also blocks a second request.
        _fbCaptureFrame = Time.frameCount + 1;
        Plugin.L.LogInfo($"Feedback: screenshot asked for ({from}{(debug ? ", debug bridge" : "")})");
    }
    private static void StartCapture()
    {
        try
        {
            // The folder must exist before GetFiles, which throws on a missing directory.
            Directory.CreateDirectory(FeedbackDir);
            // Stale captures go before the new one is taken.
            foreach (var f in Directory.GetFiles(FeedbackDir, "shot-*.png"))
                try { File.Delete(f); } catch { }
            var path = Path.Combine(FeedbackDir,
                $"shot-{System.DateTime.Now:yyyyMMdd-HHmmss}.png");
            ScreenCapture.CaptureScreenshot(path);
            _fbShotPending = path;
            _fbShotT0 = Time.realtimeSinceStartup;
            _fbShotFrame = Time.frameCount;
            _fbShotLen = -1;
        }
        catch (System.Exception e)
        {
            // On failure the settings tab is unhidden at once, since no tick will ever load a
            // shot.
            SettingsTab.HideForScreenshot(false);
            _fbShotNote = e.Message;
            Plugin.L.LogWarning("Feedback screenshot: " + e.Message);
            OpenFeedback();
        }
    }
    private static void DeletePreviews()
    {
        foreach (var f in new[] { PreviewFile,
                                  Path.Combine(FeedbackDir, "last-log.txt") })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
    }
    // Once per run, from the first tick: leftovers of earlier runs go, and the
    // quit hook removes this run's.
    private static void CleanupOnce()
    {
        // The flag is set first, so a throw below never makes every tick retry the cleanup.
        _fbCleaned = true;
        try
        {
            if (Directory.Exists(FeedbackDir))
                foreach (var f in Directory.GetFiles(FeedbackDir, "shot-*.png")
                                   .Concat(Directory.GetFiles(FeedbackDir, "last-shot.*")))
                    try { File.Delete(f); } catch { }
        } catch { }
        DeletePreviews();
        try
        {
            // Application.quitting is an IL2CPP event, so the managed lambda has to be wrapped as
            // an Il2CppSystem.Action.
            Application.quitting += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new System.Action(() => { DeletePreviews(); DropShotFile(); }));
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("Feedback: no quit hook (" + e.Message + "); leftovers are removed at the next start");
        }
    }
    private static void DropShotFile()
    {
        if (_fbShotFile.Length == 0) return;
        try { File.Delete(_fbShotFile); } catch { }
    }
    internal static void TickFeedback()
    {
        if (!_fbCleaned) CleanupOnce();
        if (_fbCaptureFrame >= 0 && Time.frameCount >= _fbCaptureFrame)
        {
            // Reset before StartCapture, so a capture that throws is not started again on the next
            // tick.
            _fbCaptureFrame = -1;
            StartCapture();
        }
        // The file counts as finished once its size has held between two checks,
        // or after three seconds.
        if (_fbShotPending != null && Time.frameCount - _fbShotFrame >= 2
            && Time.frameCount % 2 == 0)
        {
            // -1 stands for a file that is missing or unreadable, and never counts as stable.
            long len = -1;
            try { var fi = new System.IO.FileInfo(_fbShotPending); if (fi.Exists) len = fi.Length; }
            catch { }
            var gaveUp = Time.realtimeSinceStartup - _fbShotT0 > 3f;
            // Checks run on even frames from two frames after the capture. With the capture on
            // frame 101, sizes are read on 104 and 106, and the file is done when both reads give
            // the same size above 0.
            if ((len > 0 && len == _fbShotLen) || gaveUp)
            {
                // Pending is cleared before loading, so a throwing load is not retried every tick.
                var p = _fbShotPending; _fbShotPending = null;
                SettingsTab.HideForScreenshot(false);
                try { LoadShot(p, len > 0); }
                catch (System.Exception e)   // never leave the panel frozen over this
                {
                    DropShot(); _fbShotNote = e.Message;
                    Plugin.L.LogWarning("Feedback screenshot: " + e);
                }
                // The panel opens whether or not a picture came through; _fbShotNote says why when
                // none did.
                OpenFeedback();
            }
            else _fbShotLen = len;
        }
        // The big view doesn't outlive the panel or a hidden chat column.
        if (_fbBig != null && (!_fbOpen || _root == null || _root.style.display.value == DisplayStyle.None))
            CloseBig();
        if (!_fbOpen || _root == null) return;
        // A hidden chat column must not keep the box's focus.
        if (_root.style.display.value == DisplayStyle.None)
        {
            if (FeedbackFocused()) try { _fbText?.focusController?.focusedElement?.Blur(); } catch { }
            return;
        }
        // OpenFeedback sets 2, so Focus runs on the second tick after opening, not on the first.
        if (_fbFocusFrames > 0 && --_fbFocusFrames == 0)
            try { _fbText?.Focus(); } catch { }
        // Label fitting runs every 30 frames and text fitting every 3, to keep layout work off
        // most frames.
        if (UnityEngine.Time.frameCount % 30 == 0) FitFeedbackLabels(false);
        if (UnityEngine.Time.frameCount % 3 == 0) FitFeedbackText();
    }

    // The box's height follows what's in it, and the view scrolls whenever the
    // cursor moves, so the line it lands on stays visible.
    private static void FitFeedbackText()
    {
        if (_fbText == null) return;
        try
        {
            var field = _fbText;
            var scroll = field.Q<ScrollView>();
            var te = field.Q<TextElement>();
            if (scroll == null || te == null) return;
            var w = scroll.contentViewport.layout.width;
            var viewH = scroll.contentViewport.layout.height;
            // Before layout, widths are NaN or tiny; fitting then would set a wrong height.
            if (float.IsNaN(w) || w < 40f || float.IsNaN(viewH) || viewH < 10f) return;
            var text = _fbText.value ?? "";
            // The height is recomputed only when the length changes or the width moves by more
            // than 1 px.
            if (text.Length != _fbTextLen || System.Math.Abs(w - _fbTextW) > 1f)
            {
                _fbTextLen = text.Length; _fbTextW = w;
                te.style.minHeight = new StyleLength(
                    ChatLook.EstimateHeight(text, w - 6f, 13f, 19f) + 8f);
                _fbTextCursor = -1;   // height changed: the caret's refit below runs on this frame
            }
            var idx = System.Math.Clamp(field.cursorIndex, 0, text.Length);
            if (idx == _fbTextCursor) return;
            _fbTextCursor = idx;
            // caretY is the bottom of the caret's line. At index 0 that is one line, 19 px.
            var caretY = idx == 0 ? 19f : ChatLook.EstimateHeight(text.Substring(0, idx), w - 6f, 13f, 19f);
            var sc = scroll.verticalScroller;
            // Scroll down so the caret line keeps 6 px below it. Scroll up so the line's top,
            // caretY - 19, is in view.
            if (caretY + 6f > sc.value + viewH)
                sc.value = Mathf.Clamp(caretY + 6f - viewH, sc.lowValue, sc.highValue);
            else if (caretY - 19f < sc.value)
                sc.value = Mathf.Clamp(caretY - 19f, sc.lowValue, sc.highValue);
        }
        catch (System.Exception e)
        {
            // -2 means the error is already logged. It also differs from any real width, so the
            // next good pass refits.
            if (_fbTextW != -2f) { _fbTextW = -2f; Plugin.L.LogWarning("Feedback text fit: " + e.Message); }
        }
    }

    private static void LoadShot(string path, bool exists)
    {
        DropShot(); // a preview the friend didn't send must not ride on a later one
        if (!exists)
        {
            _fbShotNote = Lang.T("截图没拍成", "the screenshot didn't work");
            Plugin.L.LogWarning("Feedback: no screenshot file after 3 s");
            return;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The bytes are held in memory and the capture file is deleted at once; only the
        // re-encoded copy is kept on disk.
        var raw = File.ReadAllBytes(path);
        try { File.Delete(path); } catch { }
        Texture2D? tex = null;
        bool ok = false;
        // The 2x2 size is a placeholder that LoadImage replaces. markNonReadable=false keeps the
        // pixels readable for the encoders below.
        try { tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); ok = ImageConversion.LoadImage(tex, ToIl2Cpp(raw), false); }
        catch (System.Exception e) { Plugin.L.LogWarning("Feedback screenshot LoadImage: " + e.Message); }
        if (!ok)
        {
            // A texture that failed to decode is destroyed here, since nothing else will own it.
            if (tex != null) try { UnityEngine.Object.Destroy(tex); } catch { }
            _fbShotNote = Lang.T("截图读不出来", "the screenshot couldn't be read");
            Plugin.L.LogWarning($"Feedback: the capture ({raw.Length} bytes) couldn't be decoded; nothing attached");
            return;
        }
        _fbShotW = tex!.width; _fbShotH = tex.height;
        // JPEG first, at a lower quality when over 8 MB; PNG only when JPEG fails.
        try
        {
            var jpg = Managed(ImageConversion.EncodeToJPG(tex, 85));
            // The limit is 8 * 1024 * 1024 = 8,388,608 bytes. Quality 55 is tried only when
            // quality 85 exceeds it.
            if (jpg.Length > 8 * 1024 * 1024) jpg = Managed(ImageConversion.EncodeToJPG(tex, 55));
            // An empty result (Managed returns [] for null) or one still over the limit leaves
            // _fbShot null, and PNG is tried next.
            if (jpg.Length > 0 && jpg.Length <= 8 * 1024 * 1024)
            {
                _fbShot = jpg; _fbShotType = "image/jpeg";
            }
        }
        catch (System.Exception e) { Plugin.L.LogWarning("Feedback screenshot EncodeToJPG: " + e.Message); }
        // _fbShot is null here unless JPEG succeeded, because DropShot cleared it at the start.
        if (_fbShot == null)
            try
            {
                var png = Managed(ImageConversion.EncodeToPNG(tex));
                if (png.Length > 0 && png.Length <= 8 * 1024 * 1024)
                {
                    _fbShot = png; _fbShotType = "image/png";
                }
            }
            catch (System.Exception e) { Plugin.L.LogWarning("Feedback screenshot EncodeToPNG: " + e.Message); }
        // The CPU copy of the pixels goes; the uploaded texture stays, it's the thumbnail.
        try { tex.Apply(updateMipmaps: false, makeNoLongerReadable: true); }
        catch (System.Exception e) { Plugin.L.LogWarning("Feedback screenshot Apply: " + e.Message); }
        // From here the texture belongs to _fbThumbTex, and DropShot destroys it.
        _fbThumbTex = tex;
        if (_fbShot == null)
            _fbShotNote = Lang.T("截图超过 8 MB，附不上", "the screenshot is over 8 MB");
        // The picture also sits in the feedback folder as last-shot.*.
        try
        {
            // Every last-shot.* is removed first, so a .jpg and a .png never sit side by side.
            foreach (var f in Directory.GetFiles(FeedbackDir, "last-shot.*"))
                try { File.Delete(f); } catch { }
            if (_fbShot != null)
            {
                _fbShotFile = Path.Combine(FeedbackDir,
                    _fbShotType == "image/jpeg" ? "last-shot.jpg" : "last-shot.png");
                File.WriteAllBytes(_fbShotFile, _fbShot);
            }
        }
        catch (System.Exception e) { Plugin.L.LogWarning("Feedback screenshot file: " + e.Message); }
        Plugin.L.LogInfo($"Feedback screenshot: {raw.Length} bytes PNG → {(_fbShot != null ? _fbShotType + " " + _fbShot.Length + " bytes" : "none")} {_fbShotW}x{_fbShotH} in {sw.ElapsedMilliseconds} ms");
    }
    // Forgets the picture: its bytes, its thumbnail and its file.
    private static void DropShot()
    {
        _fbShot = null; _fbShotType = "";
        CloseBig();
        // The texture is destroyed before the thumbnail's background is cleared.
        if (_fbThumbTex != null) { try { UnityEngine.Object.Destroy(_fbThumbTex); } catch { } _fbThumbTex = null; }
        try { if (_fbThumb != null) _fbThumb.style.backgroundImage = new StyleBackground(StyleKeyword.None); } catch { }
        // The picture's own file goes too.
        if (_fbShotFile.Length > 0)
        {
            try { File.Delete(_fbShotFile); } catch { }
            _fbShotFile = "";
        }
    }

    // ---- Il2CppStructArray ⇄ managed bytes ----

    // Copies go through the array's data in one piece when element 0 sits where
    // expected, and element by element otherwise.
    private static nint Data<T>(Il2CppStructArray<T> a) where T : unmanaged
        => System.IntPtr.Add(a.Pointer, 4 * System.IntPtr.Size);
    // True when element 0 is found at Data(a); it's probed with two values and restored.
    private static bool OffsetHolds(Il2CppStructArray<byte> a)
    {
        try
        {
            // Element 0 is written with two opposite bit patterns, so a byte that happens to match
            // cannot pass the check. Its value is put back afterwards.
            var first = a[0];
            var ok = true;
            foreach (byte b in new byte[] { 0x5a, 0xa5 })
            {
                a[0] = b;
                ok &= System.Runtime.InteropServices.Marshal.ReadByte(Data<byte>(a)) == b;
            }
            a[0] = first;
            if (!ok) Plugin.L.LogWarning("Feedback: IL2CPP array data isn't where expected; copying byte by byte");
            return ok;
        }
        catch { return false; }
    }
    private static Il2CppStructArray<byte> ToIl2Cpp(byte[] b)
    {
        var a = new Il2CppStructArray<byte>(b.Length);
        // An empty array has no element 0 to probe.
        if (b.Length == 0) return a;
        if (OffsetHolds(a)) System.Runtime.InteropServices.Marshal.Copy(b, 0, Data<byte>(a), b.Length);
        else for (int i = 0; i < b.Length; i++) a[i] = b[i];
        return a;
    }
    private static byte[] Managed(Il2CppStructArray<byte>? a)
    {
        // Null and empty both give an empty array; the callers treat length 0 as a failed encode.
        if (a == null || a.Length == 0) return [];
        var b = new byte[a.Length];
        if (OffsetHolds(a)) System.Runtime.InteropServices.Marshal.Copy(Data<byte>(a), b, 0, b.Length);
        else for (int i = 0; i < b.Length; i++) b[i] = a[i];
        return b;
    }

    // ---- the panel: feedback takes over the chat column ----

    private static void OpenFeedback()
    {
        // Build may still leave _root null when there is no game screen, hence the second check.
        if (_root == null) Build();
        if (_root == null)
        {
            // No game screen to open it in: say so, and don't leave a picture
            // attached to nothing.
            Plugin.L.LogWarning("Feedback: no chat column to open the panel in");
            DropShot();
            // A click from the settings page learns about this through its notice line.
            if (_fbFrom == "settings")
                SettingsTab.Notice(Lang.T("反馈面板打不开：现在还没有能放聊天栏的游戏界面。关掉偏好、进入游戏后再点一次“反馈”，或者按 F8 打开聊天栏后点标题上的“反馈”。", "The feedback panel can't open here: there's no game screen to hold the chat column yet. Close the preferences and try \"Feedback\" again once the game is on screen, or press F8 and use \"Feedback\" in the chat header."), false);
            return;
        }
        // The chat column was closed when the player asked for feedback: open it,
        // or the panel would paint itself over nothing.
        if (_root.style.display.value == DisplayStyle.None) Show(true);
        if (!_fbOpen)
        {
            // The session count rises only on a closed-to-open change, not when an open panel is
            // refreshed.
            _fbOpen = true; _fbSession++;
            _fbOpenedAt = Time.realtimeSinceStartup;
            ApplyFeedbackMode(_root);
        }
        // A send in flight or a reply not yet seen keeps its status line.
        if (!(_fbSending || _fbResultWhileClosed)) { _fbStatus = ""; _fbStatusOk = null; }
        // The reply is now visible, so it is no longer held for the next opening.
        _fbResultWhileClosed = false;
        _fbSentThis = false;
        RefreshFeedback();
        _fbFocusFrames = 2;   // the box takes the focus two ticks from now
        Plugin.L.LogInfo($"Feedback panel opened from {_fbFrom}");
    }

    // Closing keeps the draft, keeps a status line (so a late reply can still
    // say what happened) and drops the picture. Everything the panel hid
    // comes back, as it was.
    private static void CloseFeedback()
    {
        try { if (_fbText != null) _fbDraft = _fbText.value ?? ""; } catch { }
        try { if (_fbContact != null) _fbContactDraft = _fbContact.value ?? ""; } catch { }
        try { if (FeedbackFocused()) _fbText?.focusController?.focusedElement?.Blur(); } catch { }
        // Keyboard blocking ends together with the panel.
        KeyboardBlock.Off();
        _fbOpen = false; _fbClosedAt = Time.realtimeSinceStartup;
        _fbFocusFrames = 0;
        // Each element gets back the display value it had before the panel hid it, not a fixed
        // value.
        foreach (var (el, was) in _fbHidden)
            try { el.style.display = was; } catch { }
        _fbHidden.Clear();
        try { if (_fbBlock != null) _fbBlock.style.display = DisplayStyle.None; } catch { }
        DropShot();
        DeletePreviews();
        Plugin.L.LogInfo("Feedback panel closed");
    }
}
