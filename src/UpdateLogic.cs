/*
 * Reads a signed latest.json and checks it against a built-in RSA release key, then parses the
 * version manifest inside it. It starts update.bat through cmd and collects its output in a Run,
 * and reads the progress JSON that the batch file keeps rewriting. A per-tick Machine carries a
 * run through Downloading, WaitQuiet, Installing and WaitService to Done or Failed. Each tick the
 * plugin hands Machine.Tick a World snapshot and the latest Progress. The machine answers through
 * its fields: Pending holds a Cmd when a launch is wanted, and Changed is raised when the text
 * from StatusLine, ResultLine or FailBanner should be rebuilt. Nothing in this file clears either
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace FmLlm;

// Pieces of the updater. update.bat does the downloading; everything
// here is about deciding WHEN and showing WHERE.
internal static class UpdateLogic
{
    // Release key: RSA modulus as hex and its public exponent. Signatures are
    // RSASSA-PKCS1-v1_5 over SHA-256.
    internal const string ReleaseKeyN =
        "97911025b6079a34f0f6a4a80c70f3aed8401000c75f2844eda920d115669f12" +
        "dfd7ef831e97a79f28bddb366319e9183890a7aff25c7f36ba7ce2659381b970" +
        "ba72ae0cef6357bc866f4aad5a97eecb1e2f00e4779679563bcdde25eef9a94d" +
        "783a8a43437383ab719369fc4638fd3c9790e8c7f7904ef7623f02d8ef867205" +
        "85e9f83a1fa29d06c8f9412ee6d2b9b7a311dcb65743c851f923da318096c288" +
        "b1481d80e8d1823abc6d87434a85cd384e8b40ec7e37dec1152e4c186616a0f1" +
        "1663305379d8464685c5fba36f2bf02744b593c7b70ab2f24f02cf98015628c0" +
        "06014fe1ce581bafb57cb33324a4db7a54f221d79f99feef33efdfe1bfafaefe" +
        "6c83b43e378052550832c2c894b8366908b52bd8c0babd202c4c93479b4240e1" +
        "a02270d8a008efb7d32b7c490117b3e9998d0e183b221ef8f58394cbf3536cd6" +
        "a856bd6a1db8090472c58cf37df094c00af93b36176451825c31f7e8878e4c9d" +
        "f000ccc14c617ae7097470d53e7a765c7637a39e37cc52ecf08c02e450714665";
    /// <summary>
    /// Exponent turns this value into big-endian bytes through Hex. For example, 65537 becomes
    /// "10001", which is padded to "010001" and gives the bytes 01 00 01.
    /// </summary>
    internal const int ReleaseKeyE = 65537;

    // Automatic updates are on unless the player switches them off.
    internal const bool AutoUpdateDefault = true;

    internal const bool ImportantOverridesNotifyOff = true;

    // How long an installed update waits for the chat service to come back
    // as the new version.
    internal const double ServiceRestartWaitS = 60.0;

    // No progress for this long marks the run as stalled.
    internal const double StallS = 600;

    // An automatic update waits until this long after the last delivery, so
    // while someone is still reading the reader is never interrupted.
    internal const double QuietAfterChatS = 30;

    // A normal update line stays up this long.
    internal const double BannerSecondsNormal = 45;

    // Turns automatic updates on once for settings saved before it became the
    // default. Returns the migrated flag and the setting to use when already
    // migrated; on the first pass it marks the migration done and says
    // whether the setting had been off.
    internal static (bool, bool) MigrateAutoUpdate(bool migrated, bool current)
    {
        // Worked cases: (false, false) gives (true, true), so the migration is now recorded and
        // the setting had been off. (true, false) gives (false, false), so once migrated, a
        // setting the player turned off stays off.
        if (!migrated) return (true, !current);
        return (current, false);
    }

    // Appends the one-time notice about automatic updates once it is pending
    // and the chat is shown, and not while an identity clear is pending.
    internal static bool DeliverAutoNotice(bool pending, bool shown, bool identityClearPending, Action append)
    {
        // Returns whether the notice was appended, so the caller knows whether it actually went
        // out this time.
        if (!pending || !shown || identityClearPending) return false;
        append();
        return true;
    }

    /// <summary>
    /// With en false the Chinese text is used. With en true, the English and Korean texts go to
    /// LangKo.Pick.
    /// </summary>
    internal static string AutoUpdateNotice(bool en) => en
        ? LangKo.Pick("(From 0.29.5 on, automatic updates are on by default: when there is a new version it is downloaded in the background and its signature checked, installed once you are not in a talk, and the chat tells you when it is done. If you don't want that, switch off \"Update automatically\" in Preferences → AI plugin.)",
                      "(0.29.5부터 자동 업데이트가 기본으로 켜져 있습니다: 새 버전이 있으면 백그라운드에서 내려받아 서명을 확인하고, 대화 중이 아닐 때 설치한 뒤 채팅으로 알려 드립니다. 원하지 않으시면 환경 설정 → AI 플러그인에서 \"자동 업데이트\"를 끄세요.)")
        : "（从 0.29.5 起自动更新默认打开：有新版时在后台下载、核对签名，等你不在谈话中时装好，装完会告诉你。不想要可以在 偏好 → AI 插件 →「自动更新」关掉。）";
    /// <summary>
    /// Returns null in these cases: the payload is null or empty (Parse throws and the catch
    /// handles it), it is valid JSON but not an object, or it has no string "version". "important"
    /// counts only as a JSON true; the string "true" reads as false.
    /// </summary>
    internal static Manifest? ParsePayload(string? payload)
    {
        try
        {
            if ((JsonNode.Parse(payload ?? "") as JsonObject) is not { } o) return null;
            var m = new Manifest { Version = Str(o["version"]), Notes = Str(o["notes"]),
                                   NotesEn = Str(o["notes_en"]), Important = IsTrue(o["important"]) };
            return m.Version.Length == 0 ? null : m;
        }
        catch { return null; }
    }

    // {"payload":"<JSON text>","sig":"<base64 RSASSA-PKCS1v15 SHA-256 signature over
    // the EXACT payload bytes>"}
    internal static Manifest? ParseLatest(string? text, out string why)
        => ParseLatest(text, Hex(ReleaseKeyN), Exponent(ReleaseKeyE), out why);

    /// <summary>
    /// The order matters. First the outer object is read, then both fields are required, then the
    /// signature is checked, and only after that is the payload parsed. Content that is not signed
    /// never reaches ParsePayload. On every null return, why says which step stopped it.
    /// </summary>
    internal static Manifest? ParseLatest(string? text, byte[] modulus, byte[] exponent, out string why)
    {
        // why stays empty on success, so an empty why together with a manifest means the release
        // is verified.
        why = "";
        string payload, sig;
        try
        {
            if ((JsonNode.Parse(text ?? "") as JsonObject) is not { } o)
            { why = "latest.json is not a JSON object"; return null; }
            payload = Str(o["payload"]); sig = Str(o["sig"]);
        }
        catch (Exception ex) { why = "latest.json: " + ex.Message; return null; }
        if (payload.Length == 0 || sig.Length == 0)
        { why = "latest.json: no payload or no signature"; return null; }
        // The signature covers the UTF-8 bytes of the payload string after JSON unescaping. Any
        // change to its whitespace or key order makes the check fail.
        if (!Verify(Encoding.UTF8.GetBytes(payload), sig, modulus, exponent, out var verr))
        { why = "latest.json: " + verr; return null; }
        var m = ParsePayload(payload);
        // The signature is valid, but the signed content has no version, or it is not an object.
        if (m == null) why = "latest.json: no version in the signed payload";
        return m;
    }

    /// <summary>
    /// Decodes the base64 signature, requires it to be exactly as long as the modulus, imports only
    /// the public modulus and exponent, and verifies SHA-256 with PKCS#1 v1.5 padding. Every
    /// failure returns false with a readable err and never throws.
    /// </summary>
    internal static bool Verify(byte[] data, string sigB64, byte[] modulus, byte[] exponent, out string err)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(sigB64 ?? ""); }
        catch (FormatException) { err = "the signature is not base64"; return false; }
        try
        {
            // A PKCS#1 v1.5 signature is always as long as the modulus in bytes. Checking the
            // length first turns a truncated or wrong-key signature into a clear message before
            // RSA is called.
            if (sig.Length != modulus.Length)
            { err = $"the signature has {sig.Length} bytes, the key {modulus.Length}"; return false; }
            // The RSA object is disposed at the end of the try block, whichever way it exits.
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            var ok = rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            err = ok ? "" : "the signature does not match the release key";
            return ok;
        }
        catch (Exception ex) { err = "signature check failed: " + ex.GetType().Name + ": " + ex.Message; return false; }
    }

    /// <summary>
    /// Parses hex two characters per byte, big-endian. Characters that are not hex throw
    /// FormatException from Convert.ToByte. An empty string gives an empty array. An all-zero
    /// string keeps one zero byte, because the loop stops at the last byte.
    /// </summary>
    internal static byte[] Hex(string h)
    {
        // An odd length gets a leading zero so each byte has a pair of digits: "10001" is read as
        // "010001".
        if (h.Length % 2 == 1) h = "0" + h;
        var b = new byte[h.Length / 2];
        for (var i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        int skip = 0;
        while (skip < b.Length - 1 && b[skip] == 0) skip++; // ImportParameters wants minimal unsigned bytes
        return b.Skip(skip).ToArray();
    }
    /// <summary>
    /// For example, 65537 is formatted as lowercase hex and then goes through Hex's padding and
    /// zero stripping.
    /// </summary>
    internal static byte[] Exponent(int e) => Hex(e.ToString("x"));

    internal static bool Newer(string a, string b)
        => System.Version.TryParse(a, out var va) && System.Version.TryParse(b, out var vb) && va > vb;

    /// <summary>
    /// The English notes are used only when en is set and they are non-empty. Otherwise the main
    /// notes are used, or "" when they are null.
    /// </summary>
    internal static string SelectNotes(string? notes, string? notesEn, bool en)
        => en && !string.IsNullOrEmpty(notesEn) ? notesEn! : notes ?? "";

    /// <summary>
    /// Only JSON strings count. A number such as "version": 1 reads as "", so ParsePayload rejects
    /// that manifest.
    /// </summary>
    private static string Str(JsonNode? n)
    { try { return n is JsonValue v && v.TryGetValue<string>(out var s) ? s! : ""; } catch { return ""; } }
    /// <summary>
    /// Only a JSON boolean true gives true. Missing keys, strings and numbers give false.
    /// </summary>
    private static bool IsTrue(JsonNode? n)
    { try { return n is JsonValue v && v.TryGetValue<bool>(out var b) && b; } catch { return false; } }
    /// <summary>
    /// Tries long first, then double cut toward zero. "got": 1500.0 gives 1500 and 12.9 gives 12.
    /// Strings and missing keys give 0.
    /// </summary>
    private static long Num(JsonNode? n) { try { if (n is not JsonValue v) return 0; if (v.TryGetValue<long>(out var l)) return l; if (v.TryGetValue<double>(out var d)) return (long)d; } catch { } return 0; }
    /// <summary>
    /// A missing or non-numeric "t" reads as 0, which Machine.Fresh rejects for any run started at
    /// a real wall-clock time.
    /// </summary>
    private static double Dbl(JsonNode? n) { try { return n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0; } catch { return 0; } }

    // ---- Who tells the player, and when ------------------------------------
    internal static bool CheckAtStart(bool notify, bool auto, bool heartbeat) =>
        notify || auto || heartbeat;

    // Where a check's answer is shown: the chat subtitle, the banner, a chat line.
    internal readonly struct Notice
    {
        /// <summary>
        /// Set only through the constructor. The struct is readonly, so a Notice cannot change
        /// after NoticeFor returns it.
        /// </summary>
        public readonly bool Subtitle, Banner, ChatLine;
        public Notice(bool subtitle, bool banner, bool chatLine)
        { Subtitle = subtitle; Banner = banner; ChatLine = chatLine; }
        public override string ToString() => $"subtitle={Subtitle} banner={Banner} chat={ChatLine}";
    }

    /// <summary>
    /// Checked in order. A check that was not at startup shows the subtitle only. A startup check
    /// that the automatic run will take over also shows only the subtitle. Otherwise nothing is
    /// shown unless notify is on or the release is important. Example: startup, notify off,
    /// important on, not auto gives subtitle, banner and chat line.
    /// </summary>
    internal static Notice NoticeFor(bool fromStartup, bool notify, bool important, bool autoTakesIt)
    {
        if (!fromStartup) return new Notice(true, false, false); // an answer to a click: show it
        if (autoTakesIt) return new Notice(true, false, false);
        if (!(notify || important)) return new Notice(false, false, false);
        return new Notice(true, true, important);
    }

    // ---- Installer progress ----------------------------------------------
    // One small JSON file, rewritten by update.bat as it works:
    //   {"stage":"check","ok":true|false,"error":"...","from":"0.29.3","to":"0.29.4",
    //    "got":123,"size":234,"retry":0,"done":false,"uptodate":false,"important":false,
    //    "rollback_failed":false,"t":1782460000.1}
    internal sealed class Progress
    {
        /// <summary>
        /// Defaults are "" and 0, so keys missing from the file read as empty, zero or false, never
        /// as null.
        /// </summary>
        public string Stage = "", Error = "", From = "", To = "";
        public long Got, Size;
        public int Retry;
        public bool Done, Ok, UpToDate, Important, RollbackFailed;
        public double T;
    }

    /// <summary>
    /// A file caught halfway through a rewrite is incomplete JSON, so Parse throws and the result
    /// is null rather than partly filled data.
    /// </summary>
    internal static Progress? ParseProgress(string? json)
    {
        try
        {
            if ((JsonNode.Parse(json ?? "") as JsonObject) is not { } o) return null;
            return new Progress
            {
                Stage = Str(o["stage"]), Error = Str(o["error"]),
                From = Str(o["from"]), To = Str(o["to"]),
                Got = Num(o["got"]), Size = Num(o["size"]), Retry = (int)Num(o["retry"]),
                Done = IsTrue(o["done"]), Ok = IsTrue(o["ok"]), UpToDate = IsTrue(o["uptodate"]),
                Important = IsTrue(o["important"]), RollbackFailed = IsTrue(o["rollback_failed"]),
                T = Dbl(o["t"]),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// The file is opened with ReadWrite and Delete sharing, so this read does not stop update.bat
    /// from rewriting or removing it at the same moment. A missing file or any IO error gives null.
    /// </summary>
    internal static Progress? ReadProgress(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // StreamReader skips a UTF-8 byte order mark if the batch file writes one.
            using var sr = new StreamReader(fs, Encoding.UTF8);
            return ParseProgress(sr.ReadToEnd());
        }
        catch { return null; }
    }

    /// <summary>
    /// ClearProgress deletes this same path, and ReadProgress reads it.
    /// </summary>
    internal static string ProgressPath(string home) => Path.Combine(home, "FM-LLM", "update-progress.json");
    internal static string LogPath(string home) => Path.Combine(home, "FM-LLM", "update-last.log");

    // Where a run stands.
    internal enum Phase { Idle, Downloading, WaitQuiet, Installing, WaitService, Done, Failed }

    /// <summary>
    /// ServiceWasOff means the service was not running when installation began, so there was
    /// nothing to wait for. Done with None or ServiceWasOff uses the generic "updated" wording.
    /// </summary>
    internal enum Outcome { None, Restarted, ServiceWasOff, ServiceDidNotCome, UpToDate }

    internal struct World
    {
        /// <summary>
        /// Same units as the *S constants. All of the Machine's durations are measured on this
        /// clock, and only Unix is compared with the progress file.
        /// </summary>
        public double Now;
        public double Unix;         // wall clock, compared with the updater's `t`
        public bool ServiceAlive;
        public bool ServiceSelfRestarts;
        public string ServiceVersion;  // what the service reports
        public bool PageOpen, InFlight, ColumnOpen;
        public double SinceDelivered; // seconds since a chat reply was handed over
        /// <summary>
        /// Any non-null NotUpdatable blocks a run, an empty string included.
        /// </summary>
        public string NotUpdatable, Pending; // why not, and which version it is already waiting for
    }

    /// <summary>
    /// Go stores a command other than None in Machine.Pending and stamps StartedUnix at the same
    /// moment.
    /// </summary>
    internal enum Cmd { None, StartDownloadOnly, StartInstall }

    /// <summary>
    /// Reasons are checked in priority order: page, oldservice, busy, recent, column. "" means
    /// install now. Example: an automatic run with a live, self-restarting service and
    /// SinceDelivered 10 gives "recent". At 40 with the column open it gives "column". A clicked
    /// run in that same world gives "".
    /// </summary>
    internal static string WaitReasonFor(World w, bool auto)
    {
        // An open negotiation, offer or talk screen comes first.
        if (w.PageOpen) return "page";
        // busy and recent matter only while the service is up, because only then does installing
        // interrupt a reply.
        if (w.ServiceAlive)
        {
            // An older service has no restart code at all, so the install closes
            // it and never brings it back: the player has to be told to close
            // it first.
            if (!w.ServiceSelfRestarts) return "oldservice";
            // The 3-second grace applies to clicked runs as well, so a reply that has only just
            // been handed over is not cut off.
            if (w.InFlight || w.SinceDelivered < 3.0) return "busy";
            if (auto && w.SinceDelivered < QuietAfterChatS) return "recent";
        }
        // Only an automatic update waits for the chat column to close; a
        // clicked one goes ahead.
        if (auto && w.ColumnOpen) return "column";
        return "";
    }

    internal static bool AutoShouldStart(bool autoOn, bool newer, Machine m, World w, string latest)
    {
        // AutoTried is set by Begin for automatic runs and never cleared in this file, so each
        // Machine tries at most one automatic run.
        if (!autoOn || !newer || m.Running || m.AutoTried) return false;
        // Already done for this version: starting again would reopen the
        // banner on every check.
        if (m.State == Phase.Done && m.Target == latest) return false;
        // An empty latest skips the Pending comparison, so an empty Pending cannot match it.
        if (w.NotUpdatable != null || (!string.IsNullOrEmpty(latest) && w.Pending == latest)) return false;
        if (w.ServiceAlive && !w.ServiceSelfRestarts) return false; // would not come back: the click only
        return true;
    }

    /// <summary>
    /// The Korean text is optional. Callers that give only two texts pass null through to
    /// LangKo.Pick.
    /// </summary>
    private static string T(bool en, string zh, string e, string ko = null) => en ? LangKo.Pick(e, ko) : zh;
    /// <summary>
    /// Decimal megabytes with one digit, whatever the locale. For example, 234567890 bytes gives
    /// "234.6".
    /// </summary>
    internal static string MB(long bytes) => (bytes / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    // ---- Wording ----------------------------------------------------------
    // Chinese by default; with en set, English or the Korean twin through LangKo.
    internal static string StatusLine(Machine m, bool en)
    {
        // Target may still be "" early on, until Begin or a progress record with "to" fills it in.
        var t = m.Target;
        var p = m.Last;
        string L;
        switch (m.State)
        {
            case Phase.Downloading:
            case Phase.Installing:
                string step;
                // Downloading and Installing share this wording. The step shown comes from the
                // progress stage, not from the phase, and it reads as checking until a fresh
                // record arrives.
                if (p == null || p.Stage == "check" || p.Stage == "") step = T(en, "正在检查新版 " + t + "…", "Checking version " + t + "…", "새 버전 " + t + " 확인 중…");
                else if (p.Stage == "download")
                {
                    // A Size of 0 means the total is unknown, so no numbers are shown. Example:
                    // Got 12300000, Size 234000000, Retry 2 gives "Downloading 0.29.4: 12.3 /
                    // 234.0 MB (connection broke, retry 2)".
                    step = p.Size > 0
                        ? T(en, $"正在下载 {t}：{MB(p.Got)} / {MB(p.Size)} MB", $"Downloading {t}: {MB(p.Got)} / {MB(p.Size)} MB", $"{t} 내려받는 중: {MB(p.Got)} / {MB(p.Size)} MB")
                          + (p.Retry > 0 ? T(en, $"（网络中断，第 {p.Retry} 次重试）", $" (connection broke, retry {p.Retry})", $" (연결이 끊겨 {p.Retry}번째 재시도)") : "")
                        : T(en, "正在下载 " + t + "…", "Downloading " + t + "…", t + " 내려받는 중…");
                }
                else if (p.Stage == "downloaded") step = T(en, t + " 已下载好", t + " downloaded", t + " 내려받기 완료");
                else if (p.Stage == "install") step = T(en, "正在装 " + t + "…", "Installing " + t + "…", t + " 설치 중…");
                else step = T(en, "正在更新到 " + t + "…", "Updating to " + t + "…", t + " 업데이트 중…");
                // The suffix appears once Tick has marked the run Stalled, and it goes away when
                // progress moves again.
                return step + (m.Stalled ? T(en, "（很久没有动静了，可能网络不通）", " (no progress for a long time; the network may be down)") : "");
            case Phase.WaitQuiet:
                // An empty reason falls to the default. Tick moves on to Installing in the same
                // step that finds the reason empty, so that text appears only before the first
                // WaitQuiet tick.
                switch (m.WaitReason)
                {
                    case "page":
                        L = T(en, "新版 " + t + " 已下载好：谈判页 / 报价表 / 谈话卡片关掉就装", "Version " + t + " is downloaded: it installs once the negotiation / offer / talk screen is closed", "새 버전 " + t + " 내려받기 완료: 협상 / 제의 / 대화 화면을 닫으면 설치됩니다");
                        break;
                    case "busy":
                        L = T(en, "新版 " + t + " 已下载好：等这句回复（或正在填的表）完成就装", "Version " + t + " is downloaded: it installs once the reply (or the form being filled) is done", "새 버전 " + t + " 내려받기 완료: 이번 답변(또는 입력 중인 서식)이 끝나면 설치됩니다");
                        break;
                    case "column":
                        L = T(en, "新版 " + t + " 已下载好：关掉聊天栏就装，或者点“现在更新”", "Version " + t + " is downloaded: it installs when you close the chat, or press \"Update now\"", "새 버전 " + t + " 내려받기 완료: 채팅을 닫거나 \"지금 업데이트\"를 누르면 설치됩니다");
                        break;
                    case "recent":
                        L = T(en, "新版 " + t + " 已下载好：聊完停一会儿就装，或者点“现在更新”", "Version " + t + " is downloaded: it installs a little after the talk, or press \"Update now\"", "새 버전 " + t + " 내려받기 완료: 대화가 끝나고 잠시 뒤 설치되며, \"지금 업데이트\"를 눌러도 됩니다");
                        break;
                    case "oldservice":
                        L = T(en, "新版 " + t + " 已下载好：关掉旧版对话服务的黑色窗口就装", "Version " + t + " is downloaded: it installs once the old chat service's black window is closed", "새 버전 " + t + " 내려받기 완료: 이전 버전 대화 서비스의 검은 창을 닫으면 설치됩니다");
                        break;
                    default:
                        L = T(en, "新版 " + t + " 已下载好，马上装", "Version " + t + " is downloaded, installing now", "새 버전 " + t + " 내려받기 완료, 지금 설치합니다");
                        break;
                }
                return L;
            case Phase.WaitService:
                return T(en, t + " 已装好，等对话服务重启成新版…", t + " installed; waiting for the chat service to restart…", t + " 설치 완료: 대화 서비스가 새 버전으로 다시 시작되기를 기다리는 중…");
            case Phase.Done:
                // ServiceWasOff and None both fall to the default wording.
                switch (m.Result)
                {
                    case Outcome.UpToDate: L = T(en, "已经是最新版本", "Already up to date"); break;
                    case Outcome.Restarted:
                        L = T(en, "已更新到 " + t + "：对话服务已是新版，插件部分重启游戏生效",
                              "Updated to " + t + ": the chat service is the new one; the plugin part needs a game restart",
                              t + " 업데이트 완료: 대화 서비스는 새 버전이며, 플러그인 부분은 게임을 다시 시작해야 적용됩니다");
                        break;
                    case Outcome.ServiceDidNotCome:
                        L = T(en, "已更新到 " + t + "：对话服务没有自己重启，请重开它；插件部分重启游戏生效",
                              "Updated to " + t + ": the chat service didn't restart, start it again; the plugin part needs a game restart",
                              t + " 업데이트 완료: 대화 서비스가 스스로 다시 시작하지 않았으니 다시 켜 주세요. 플러그인 부분은 게임을 다시 시작해야 적용됩니다");
                        break;
                    default: L = T(en, "已更新到 " + t + "：插件部分重启游戏生效", "Updated to " + t + ": the plugin part needs a game restart", t + " 업데이트 완료: 플러그인 부분은 게임을 다시 시작해야 적용됩니다"); break;
                }
                return L;
            case Phase.Failed:
                // The error is cut to 90 characters so it fits the subtitle.
                return T(en, "更新没成功：", "Update failed: ") + Short(m.Error, 90);
        }
        return "";
    }

    // The chat line once a run settles; "" while it is still going.
    internal static string ResultLine(Machine m, bool en, string logPath)
    {
        var t = m.Target;
        var prefix = m.Auto
            ? T(en, "已自动更新到", "Updated automatically to")
            : T(en, "已更新到", "Updated to");
        // Trailing full stops are dropped so the sentence can go on after the error without
        // doubling them. For example, "Disk full." becomes "Disk full", while "Retrying..." is
        // kept.
        var err = TrimStop(m.Error);
        // A failed rollback may have left the files mixed: the player is told
        // to reinstall, and the log is offered.
        if (m.State == Phase.Failed && m.RollbackFailed && !SaysMixed(m.Error))
            return T(en,
                $"（{(m.Auto ? "自动更新" : "更新")}没成功：{err}。对话服务现在可能新旧文件混在一起，启动不了的话请用安装包重新装一次；更新器的完整记录在 {logPath}）",
                $"({(m.Auto ? "The automatic update" : "The update")} failed: {err}. The chat service may now be a mix of old and new files; if it does not start, run the installer again. The updater's full log: {logPath})",
                $"({(m.Auto ? "자동 업데이트" : "업데이트")}에 실패했습니다: {err}. 지금 대화 서비스 파일이 새 버전과 이전 버전으로 섞여 있을 수 있습니다. 대화 서비스가 시작되지 않으면 설치 프로그램으로 다시 설치해 주세요. 업데이트 프로그램의 전체 로그: {logPath})");
        // Reached with RollbackFailed set only when the error already mentions mixed files, so the
        // warning is not said twice. An error that already asks for a reinstall also skips the
        // "not affected" reassurance.
        if (m.State == Phase.Failed && (m.RollbackFailed || NeedsInstaller(m.Error)))
            return T(en,
                $"（{(m.Auto ? "自动更新" : "更新")}没成功：{err}；更新器的完整记录在 {logPath}）",
                $"({(m.Auto ? "The automatic update" : "The update")} failed: {err}. The updater's full log: {logPath})",
                $"({(m.Auto ? "자동 업데이트" : "업데이트")}에 실패했습니다: {err}. 업데이트 프로그램의 전체 로그: {logPath})");
        if (m.State == Phase.Failed)
            return T(en,
                $"（{(m.Auto ? "自动更新" : "更新")}没成功：{err}。游戏和聊天不受影响，可以稍后再点“现在更新”；更新器的完整记录在 {logPath}）",
                $"({(m.Auto ? "The automatic update" : "The update")} failed: {err}. The game and the chat are not affected; press \"Update now\" again later. The updater's full log: {logPath})",
                $"({(m.Auto ? "자동 업데이트" : "업데이트")}에 실패했습니다: {err}. 게임과 채팅에는 영향이 없으며, 나중에 \"지금 업데이트\"를 다시 누르세요. 업데이트 프로그램의 전체 로그: {logPath})");
        // Every failure has already returned, so any other phase that is not Done is still running
        // and gets no line.
        if (m.State != Phase.Done) return "";
        switch (m.Result)
        {
            case Outcome.UpToDate:
                return T(en, "（已经是最新版本，不用更新）", "(Already up to date)");
            case Outcome.Restarted:
                return T(en,
                    $"（{prefix} {t}：对话服务已经自动重启成新版，它那部分的修复现在就生效；插件部分下次启动游戏生效）",
                    $"({prefix} {t}: the chat service restarted itself as the new version, so its fixes work now; the plugin part takes effect the next time you start the game)",
                    $"({(m.Auto ? "자동 업데이트" : "업데이트")} 완료 · {t}: 대화 서비스가 스스로 새 버전으로 다시 시작되어 그쪽 수정은 지금 적용됩니다. 플러그인 부분은 다음에 게임을 켤 때 적용됩니다)");
            case Outcome.ServiceDidNotCome:
                return T(en,
                    $"（{prefix} {t}，但对话服务一分钟内没有自己重启成新版：关掉它的黑色窗口，到 偏好 → AI 插件 点「启动」；插件部分下次启动游戏生效）",
                    $"({prefix} {t}, but the chat service did not restart itself within a minute: close its black window and press \"Start\" in Preferences → AI Plugin; the plugin part takes effect the next time you start the game)",
                    $"({(m.Auto ? "자동 업데이트" : "업데이트")} 완료 · {t}. 그러나 대화 서비스가 1분 안에 스스로 다시 시작되지 않았습니다: 검은 창을 닫고 환경 설정 → AI 플러그인에서 \"시작\"을 누르세요. 플러그인 부분은 다음에 게임을 켤 때 적용됩니다)");
            default:
                return T(en,
                    $"（{prefix} {t}：对话服务下次启动就是新版；插件部分下次启动游戏生效）",
                    $"({prefix} {t}: the chat service is the new version from its next start; the plugin part takes effect the next time you start the game)",
                    $"({(m.Auto ? "자동 업데이트" : "업데이트")} 완료 · {t}: 대화 서비스는 다음에 시작할 때 새 버전이 됩니다. 플러그인 부분은 다음에 게임을 켤 때 적용됩니다)");
        }
    }

    // The banner for a failed run, with where the log is.
    internal static string FailBanner(Machine m, bool en, string logPath)
    {
        // The banner gets a longer cut than the subtitle. The choice of suffix follows the same
        // three cases as ResultLine's failure lines.
        var detail = Short(m.Error, 160);
        return detail
            + (m.RollbackFailed && !SaysMixed(detail) ? T(en, "（对话服务现在可能新旧文件混在一起，启动不了的话请用安装包重新装一次；记录在 ", " (the chat service may now be a mix of old and new files; if it does not start, run the installer again; log: ", " (지금 대화 서비스 파일이 새 버전과 이전 버전으로 섞여 있을 수 있습니다. 대화 서비스가 시작되지 않으면 설치 프로그램으로 다시 설치해 주세요. 로그: ")
               : m.RollbackFailed || NeedsInstaller(m.Error) ? T(en, "（记录在 ", " (log: ", " (로그: ") : T(en, "（游戏和聊天不受影响；记录在 ", " (the game and the chat are not affected; log: "))
            + logPath + T(en, "）", ")");
    }

    // The error already tells the player to reinstall.
    internal static bool NeedsInstaller(string error)
        => !string.IsNullOrEmpty(error)
           && (error.Contains("重新装一次") || error.Contains("다시 설치")
               || error.IndexOf("installer", StringComparison.OrdinalIgnoreCase) >= 0
               || error.IndexOf("reinstall", StringComparison.OrdinalIgnoreCase) >= 0);

    // The error already says the files may be mixed.
    internal static bool SaysMixed(string error)
        => !string.IsNullOrEmpty(error)
           && (error.Contains("新旧文件混在一起") || error.Contains("files may now be mixed")
               || error.Contains("섞여 있을 수 있습니다"));

    /// <summary>
    /// The "..." case is kept whole so a deliberate ellipsis is not cut down to nothing.
    /// </summary>
    internal static string TrimStop(string? s) => (s ?? "").Trim().EndsWith("...")
        ? (s ?? "").Trim() : (s ?? "").Trim().TrimEnd('.', '。');

    // One opening line for an update the player started; an automatic one
    // says nothing here.
    internal static string StartLine(Machine m, bool en)
    {
        // Only a clicked run announces itself. Automatic runs report through ResultLine when they
        // finish.
        return m.Auto ? ""
            : T(en,
              "（开始更新到 " + m.Target + "：先在后台下载、核对签名，再替换文件，进度看聊天栏标题下面；这期间照常玩、照常聊天。装好时对话服务会重启，所以如果那时谈判页、报价表、谈话卡片开着，或者对方还在回话，会等一等再装）",
              "(Updating to " + m.Target + ": downloading and checking the signature in the background, then replacing the files; progress is under the chat title. Keep playing and chatting meanwhile. The chat service restarts when it installs, so it waits while a negotiation, offer or talk screen is open, or a reply is on its way)",
              "(" + m.Target + " 업데이트 시작: 백그라운드에서 내려받고 서명을 확인한 뒤 파일을 교체합니다. 진행 상황은 채팅 제목 아래에 표시됩니다. 그동안 계속 플레이하고 대화하셔도 됩니다. 설치될 때 대화 서비스가 다시 시작되므로, 협상, 제의, 대화 화면이 열려 있거나 상대가 답하는 중이면 잠시 기다렸다가 설치합니다)");
    }

    /// <summary>
    /// Goes with the Promoted flag that Begin sets when a click takes over an automatic run waiting
    /// in WaitQuiet.
    /// </summary>
    internal static string PromotedLine(Machine m, bool en)
        => T(en,
             $"（新版 {m.Target} 已经下载好了：现在就装，不等你关聊天栏；对方还在回话或谈判页等开着的话，等那一下）",
             $"(Version {m.Target} is already downloaded: installing now instead of waiting for the chat to close; it still waits for a reply on its way or an open negotiation / offer / talk screen)",
             $"(새 버전 {m.Target} 내려받기 완료: 채팅이 닫히기를 기다리지 않고 지금 설치합니다. 답이 오는 중이거나 협상 / 제의 / 대화 화면이 열려 있으면 그것이 끝날 때까지 기다립니다)");

    // Removes a progress file left over from an earlier run.
    internal static void ClearProgress(string home)
    {
        // File.Delete does nothing for a missing file. A missing folder or a locked file throws
        // and is ignored here.
        try { File.Delete(ProgressPath(home)); } catch { }
    }

    /// <summary>
    /// Newlines become spaces before the length check. Example: Short("abcdefg", 5) gives "abcde…",
    /// and a string of n characters or fewer is returned whole.
    /// </summary>
    internal static string Short(string? s, int n)
    {
        s = (s ?? "").Replace('\n', ' ').Trim();
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }

    // Runs update.bat through cmd with its output redirected. The test base
    // travels as FMLLM_UPDATE_BASE and is removed otherwise, so it is never
    // quietly inherited from the game's environment.
    internal static ProcessStartInfo BuildStart(string serviceDir, string pluginDir, string uiLang, string? baseUrl, bool downloadOnly)
    {
        var bat = Path.Combine(serviceDir, "update.bat");
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/s /c \"\"{bat}\" --yes --machine {(downloadOnly ? "--download-only" : "--use-downloaded")}\"",
            WorkingDirectory = serviceDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // The plugin folder, interface language and quiet flag reach the batch file only through
        // these variables.
        psi.Environment["FMLLM_PLUGIN_DIR"] = pluginDir;
        psi.Environment["FMLLM_UI_LANG"] = uiLang;
        psi.Environment["FMLLM_UPDATE_QUIET"] = "1";
        // The test base gets exactly one trailing slash, and the release address itself never
        // counts as a test base.
        if (!string.IsNullOrEmpty(baseUrl) && IsTestBase(baseUrl!))
            psi.Environment["FMLLM_UPDATE_BASE"] = baseUrl!.TrimEnd('/') + "/";
        else
            psi.Environment.Remove("FMLLM_UPDATE_BASE");
        return psi;
    }

    // Any http(s) address other than the release page counts as a test base.
    internal static bool IsTestBase(string url)
        => !string.Equals(url.TrimEnd('/') + "/", ReleaseBase, StringComparison.OrdinalIgnoreCase)
           && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// IsTestBase compares against this value after giving the other address a single trailing
    /// slash, ignoring case.
    /// </summary>
    internal const string ReleaseBase = "https://updates.example/";

    // What latest.json carries after its signature is verified.
    internal sealed class Manifest
    {
        /// <summary>
        /// Filled only by ParsePayload, which has already rejected an empty Version.
        /// </summary>
        public bool Important;
        public string Version = "", Notes = "", NotesEn = "";
    }

    // The updater, as one small synchronous machine: the plugin's tick feeds
    // it the world and the progress file, and reads back what changed.
    internal sealed class Machine
    {
        /// <summary>
        /// State starts as Idle, the first enum value. PhaseSince and LastChange use World.Now, and
        /// StartedUnix uses World.Unix.
        /// </summary>
        public Phase State;
        public Outcome Result;
        public bool Auto, Important, ServiceWasAlive, Stalled, AutoTried;
        public Progress? Last;
        public double PhaseSince, LastChange, StartedUnix;
        public Cmd Pending;
        public bool Changed, Promoted, RollbackFailed;
        public string Target = "", From = "", Error = "", LogTail = "", WaitReason = "";

        /// <summary>
        /// Idle, Done and Failed are the only states in which Begin can start a new run.
        /// </summary>
        public bool Running => State is Phase.Downloading or Phase.WaitQuiet or Phase.Installing or Phase.WaitService;

        // null when the run started (or an automatic one was taken over by the
        // click); otherwise the reason it did not.
        public string? Begin(World w, string? latest, bool important, bool auto, bool en)
        {
            // A click while an automatic run waits in WaitQuiet clears Auto, so WaitReasonFor
            // stops waiting for the column or the quiet period. No new command is issued and
            // nothing else is reset.
            if (State == Phase.WaitQuiet && Auto && !auto)
            {
                Auto = false;
                Promoted = true;
                Changed = true;
                return null;
            }
            // Refusals return a message. NotUpdatable is returned as it is, even when it is "".
            if (Running) return T(en, "已经在更新了", "Already updating");
            if (w.NotUpdatable != null) return w.NotUpdatable;
            if (!string.IsNullOrEmpty(latest) && w.Pending == latest)
                return T(en, "已经更新到 " + latest + " 了：重启游戏后插件部分生效",
                         "Already updated to " + latest + ": restart the game for the plugin part",
                         "이미 업데이트되었습니다 (" + latest + "): 플러그인 부분은 게임을 다시 시작하면 적용됩니다");
            // Same rule as AutoShouldStart: an old service would not come back after the install,
            // so the click is refused with instructions.
            if (w.ServiceAlive && !w.ServiceSelfRestarts)
                return T(en, "对话服务开着，而且是旧版本，更新完不会自己重启：先关掉它的黑色窗口，再点更新（以后的版本就不用了）",
                         "The chat service is running and is an older version that can't restart itself after the update: close its black window first, then update (from this version on, you won't need to)");
            // Clears everything left from the previous run, so the wording and Fresh do not see
            // old data. A null latest leaves Target "" until progress supplies "to".
            Target = latest ?? "";
            Important = important;
            Auto = auto;
            // Recorded before the run starts, so a run that fails still counts as the one
            // automatic attempt.
            if (auto) AutoTried = true;
            From = "";
            Error = "";
            Last = null;
            Stalled = false;
            Result = Outcome.None;
            LogTail = "";
            WaitReason = "";
            Promoted = false;
            RollbackFailed = false;
            // Every run begins download-only. Installing is a second launch that Tick asks for
            // from WaitQuiet.
            Go(w, Phase.Downloading, Cmd.StartDownloadOnly);
            return null;
        }

        /// <summary>
        /// Entering any phase restarts both the phase timer and the stall timer. StartedUnix moves
        /// only with a command, so Fresh ignores progress written before that launch.
        /// ServiceWasAlive is captured on entering Installing, which is what later decides whether
        /// to wait in WaitService.
        /// </summary>
        private void Go(World w, Phase p, Cmd cmd = Cmd.None)
        {
            State = p;
            PhaseSince = LastChange = w.Now;
            if (cmd != Cmd.None)
            {
                Pending = cmd;
                StartedUnix = w.Unix;
            }
            if (p == Phase.Installing) ServiceWasAlive = w.ServiceAlive;
            Changed = true;
        }

        /// <summary>
        /// Lets the caller end a run from outside with its own message.
        /// </summary>
        public void Abort(World w, string why) => Fail(w, why);

        private void Fail(World w, string? why)
        {
            // A blank reason becomes "?", so a failure always has some text to show.
            Error = string.IsNullOrWhiteSpace(why) ? "?" : why.Trim();
            State = Phase.Failed;
            PhaseSince = w.Now;
            Changed = true;
        }

        // Written by this run, not left over from an earlier one.
        public bool Fresh(Progress? p) => p != null && p.T >= StartedUnix - 1.0;

        public void Tick(World w, Progress? p, bool procExited, int exitCode, string? logTail)
        {
            // Fresh allows one second of slack. With StartedUnix 1000.0, a t of 999.5 is accepted
            // and 998.9 is ignored. A stale record is never stored in Last.
            if (Fresh(p))
            {
                // Changes in stage, bytes or done all reset the stall timer. Only a stage change
                // raises Changed, so byte counts alone do not force the text to be rebuilt.
                if (Last == null || p!.Stage != Last.Stage || p.Got != Last.Got || p.Done != Last.Done)
                {
                    LastChange = w.Now;
                    Stalled = false;
                    if (Last == null || p!.Stage != Last.Stage) Changed = true;
                }
                Last = p;
                // Versions reported by the updater override what Begin assumed.
                if (p!.To.Length > 0) Target = p.To;
                if (p.From.Length > 0) From = p.From;
                if (p.Important) Important = true;
            }
            switch (State)
            {
                case Phase.Downloading:
                case Phase.Installing:
                    // While the process runs, the only thing decided is whether it has stalled.
                    if (!procExited)
                    {
                        // Stalled is raised once per quiet spell and cleared when progress moves
                        // again.
                        if (!Stalled && w.Now - LastChange > StallS)
                        {
                            Stalled = true;
                            Changed = true;
                        }
                        return;
                    }
                    LogTail = logTail ?? "";
                    // Only a fresh record marked done is trusted for the outcome.
                    var done = Fresh(p) && p!.Done ? p : null;
                    if (done != null && done.Ok && done.UpToDate)
                    {
                        Result = Outcome.UpToDate;
                        Go(w, Phase.Done);
                        return;
                    }
                    // The updater's own error and rollback flag take priority over anything in the
                    // log.
                    if (done != null && !done.Ok)
                    {
                        RollbackFailed = done.RollbackFailed;
                        Fail(w, done.Error);
                        return;
                    }
                    var pending = w.Pending ?? "";
                    // No final progress record, but a clean exit and the pending
                    // version in place.
                    var installedWithoutRecord = done == null && exitCode == 0 && pending.Length > 0
                                                 && (Target.Length == 0 || pending == Target);
                    // A finished download waits for a quiet moment instead of installing at once.
                    if (State == Phase.Downloading && done != null && done.Ok)
                    {
                        WaitReason = "";
                        Go(w, Phase.WaitQuiet);
                        return;
                    }
                    // With a final record, success here means an ok install. Without one, it rests
                    // on the exit code and the pending check, in either phase. Anything else fails
                    // with the most telling log line.
                    if (!(done != null ? done.Ok && State == Phase.Installing : installedWithoutRecord))
                    {
                        Fail(w, LastLine(logTail, exitCode));
                        return;
                    }
                    if (Target.Length == 0) Target = pending;
                    // A run that finished in Downloading never passed through Go(Installing), so
                    // the service state is taken now.
                    if (State == Phase.Downloading) ServiceWasAlive = w.ServiceAlive;
                    if (ServiceWasAlive)
                    {
                        Go(w, Phase.WaitService);
                        return;
                    }
                    Result = Outcome.ServiceWasOff;
                    Go(w, Phase.Done);
                    return;
                case Phase.WaitQuiet:
                    // Losing the ability to update while waiting ends the run, instead of
                    // installing anyway.
                    if (w.NotUpdatable != null)
                    {
                        Fail(w, w.NotUpdatable);
                        return;
                    }
                    var reason = WaitReasonFor(w, Auto);
                    // Changed is raised only when the reason changes, not on every tick.
                    if (reason != WaitReason)
                    {
                        WaitReason = reason;
                        Changed = true;
                    }
                    if (reason.Length > 0) return;
                    // The reason is empty, so the install launch is requested and the stall timer
                    // starts again.
                    Go(w, Phase.Installing, Cmd.StartInstall);
                    return;
                case Phase.WaitService:
                    // The version match is exact string equality with Target, so a service that
                    // reports a differently formatted version waits out the full 60 seconds.
                    if (w.ServiceAlive && w.ServiceVersion == Target)
                    {
                        Result = Outcome.Restarted;
                        Go(w, Phase.Done);
                        return;
                    }
                    // Counted from entering WaitService, because Go reset PhaseSince.
                    if (w.Now - PhaseSince > ServiceRestartWaitS)
                    {
                        Result = Outcome.ServiceDidNotCome;
                        Go(w, Phase.Done);
                    }
                    return;
                default:
                    return;
            }
        }

        // The last line of the updater's output that names a failure, else its
        // last line, else the exit code.
        internal static string LastLine(string? tail, int exitCode)
        {
            // Example: a tail "step 1\nDownload failed: timeout\nbye" gives "Download failed:
            // timeout". An empty tail with exit code 3 gives "exit code 3".
            var lines = (tail ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var line = lines.LastOrDefault(l => l.Contains("失败")
                                                || l.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0
                                                || l.Contains("Error") || l.Contains("没找到") || l.Contains("not found"))
                       ?? lines.LastOrDefault() ?? "";
            // Cut to 220 characters plus an ellipsis, before Fail stores it.
            if (line.Length > 220) line = line.Substring(0, 220) + "…";
            return line.Length > 0 ? line : "exit code " + exitCode;
        }
    }

    // One run of update.bat: collects its output and writes it to the log.
    internal sealed class Run
    {
        /// <summary>
        /// _code stays empty until Flush, then keeps the exit code after the process handle is
        /// released.
        /// </summary>
        private readonly Process _p;
        private readonly string _log;
        private bool _flushed;
        private int? _code;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Each event is set when its stream delivers its final null line, which marks the end of
        /// that output.
        /// </summary>
        private readonly ManualResetEventSlim _outDone = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _errDone = new ManualResetEventSlim(false);

        private Run(Process p, string log)
        {
            _p = p;
            _log = log;
        }

        /// <summary>
        /// The handlers are attached before Start so no line is missed. Both streams feed the same
        /// list, in the order they arrive.
        /// </summary>
        public static Run Start(ProcessStartInfo psi, string logPath)
        {
            var p = new Process { StartInfo = psi };
            var r = new Run(p, logPath);
            p.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) { r._outDone.Set(); return; }
                r.Add(e.Data);
            };
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) { r._errDone.Set(); return; }
                r.Add(e.Data);
            };
            p.Start();
            // Closing input right away means the batch never waits for a key press or an answer.
            try { p.StandardInput.Close(); } catch { }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return r;
        }

        /// <summary>
        /// Called from both stream threads, hence the lock. At 401 lines the oldest 100 are
        /// dropped, so between 300 and 400 lines are kept.
        /// </summary>
        private void Add(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                if (_lines.Count > 400) _lines.RemoveRange(0, 100);
            }
        }

        /// <summary>
        /// Once the handle has been disposed, HasExited throws, and the run counts as exited.
        /// </summary>
        public bool Exited
        {
            get { try { return _p.HasExited; } catch { return true; } }
        }

        public int ExitCode
        {
            // Gives -1 when the code cannot be read, for example while the process is still
            // running.
            get { if (_code.HasValue) return _code.Value; try { return _p.ExitCode; } catch { return -1; } }
        }

        /// <summary>
        /// Returns up to the last n collected lines, joined with "\n" as LastLine expects.
        /// </summary>
        public string Tail(int n = 30)
        {
            lock (_lines)
                return string.Join("\n", _lines.Skip(Math.Max(0, _lines.Count - n)));
        }

        /// <summary>
        /// Runs only once, even if called again. It waits up to 2 s for the end of the output and
        /// 0.5 s for the end of the error stream, then overwrites the log with a local time and
        /// exit-code header, written as UTF-8 without a byte order mark.
        /// </summary>
        public void Flush()
        {
            if (_flushed) return;
            _flushed = true;
            _outDone.Wait(2000);
            _errDone.Wait(500);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
                string text;
                lock (_lines) text = string.Join("\r\n", _lines);
                File.WriteAllText(_log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} exit {ExitCode}\r\n{text}\r\n", new UTF8Encoding(false));
            }
            catch { }
            // The exit code is kept so it still reads the same once the handle is released.
            _code = ExitCode;
            // Runs after the exit code has been cached, so ExitCode and Exited still give answers
            // after this point.
            try { _p.Dispose(); } catch { }
        }
    }
}
