/*
 * Resolves which language the plugin's interface uses and maps English interface strings to
 * Korean. UiFor turns a language setting, the game's language and two Windows flags into one of
 * the codes "zh", "en" or "ko". Pick is the lookup for text: it calls the UiIsKo delegate, and
 * only when that reports Korean does it return Korean text, taken from the caller's own Korean
 * argument or else from the private Table through Get. UiIsKo is null until other code assigns it,
 * and while it is null every Pick call returns its English argument unchanged. Table is filled
 * once, when the class is first used, and this class only reads it after that.
 */
using System;
using System.Collections.Generic;

namespace FmLlm {
    /// <summary>
    /// Static class with no instance state. Its only mutable state is the UiIsKo delegate. Table is
    /// built during type initialization, which runs before the first member of the class is used.
    /// </summary>
    internal static class LangKo {
        /// <summary>
        /// Pick calls this delegate on every call and does not cache the result, so assigning a
        /// different delegate changes the language of every later Pick call at once. A null
        /// delegate means "not Korean". If the delegate throws, Pick catches the exception and also
        /// treats it as "not Korean". UiFor does not read this field.
        /// </summary>
        internal static Func<bool> UiIsKo;

        /// <summary>
        /// The first source that gives an answer wins: an explicit setting of "zh", "en" or "ko",
        /// then a game language of "zh" or "ko", then Windows Chinese, then Windows Korean, and
        /// English if none of these apply. For example, setting "auto", game "en", windowsChinese
        /// false and windowsKorean true gives "ko": a game language of "en" does not stop the
        /// Windows checks. Setting " KO " gives "ko" whatever the other arguments are. The result
        /// is always one of the three codes.
        /// </summary>
        internal static string UiFor(string setting, string game,
            bool windowsChinese, bool windowsKorean) {
            // A null setting becomes the empty string, so it falls through like any unknown value.
            // Trimming and lowercasing let " ZH " or "Ko" match. ToLowerInvariant keeps the casing
            // rules the same on every Windows culture. Any other value, such as "auto" or "",
            // defers to the game and Windows checks below.
            string s = (setting ?? "").Trim().ToLowerInvariant();
            // An explicit choice overrides both the game language and Windows. That is why a
            // Korean Windows user who sets "en" still gets English.
            if (s == "zh" || s == "en" || s == "ko") return s;
            // Unlike the setting, the game code is compared exactly as passed, with no trim and no
            // case folding. So "ZH" or " zh" would not match here, and resolution would continue
            // to the Windows flags. A null game is allowed, because string equality against null
            // simply returns false.
            if (game == "zh") return "zh";
            // The game's Korean is checked after the game's Chinese, but both game checks come
            // before either Windows flag. So a Korean game on Chinese Windows resolves to "ko".
            if (game == "ko") return "ko";
            // Chinese Windows is checked before Korean Windows. If both flags are true, the result
            // is "zh".
            if (windowsChinese) return "zh";
            // English is the fallback when no source names Chinese or Korean. This includes a game
            // language of "en" or any unrecognised value.
            return windowsKorean ? "ko" : "en";
        }

        // Korean UI text keyed by the exact English string the code builds.
        // Unknown strings stay English.
        internal static string Get(string en) {
            // The null check matters because Dictionary.TryGetValue throws ArgumentNullException
            // for a null key; with the check, Get(null) returns null. Lookup uses the default
            // string comparer, which is ordinal and case-sensitive. A key therefore matches only
            // when every character is the same, including leading spaces as in " · checking…",
            // trailing punctuation, and the "…" character. A string not in Table returns null, not
            // the English text. Pick is the method that supplies the English fallback.
            return en != null && Table.TryGetValue(en, out string ko) ? ko : null;
        }

        /// <summary>
        /// In Korean mode, the order of preference is the caller's ko argument, then the Table
        /// entry, then en itself. For example, with UiIsKo returning true, Pick("Cancel") returns
        /// Table's entry for "Cancel". Pick("Cancel", "x") returns "x" without looking at Table.
        /// Pick("Unlisted text") returns "Unlisted text". With UiIsKo null or returning false, all
        /// three calls return their first argument.
        /// </summary>
        internal static string Pick(string en, string ko = null) {
            // Starts as "not Korean", so that if the delegate is missing or throws, the method
            // falls back to English.
            bool isKo = false;
            // The delegate is outside this class and may fail. For example, it may read state that
            // is not ready yet. The empty catch stops that from reaching interface code that only
            // wanted a label, and isKo stays false in that case. The null test is evaluated first,
            // so an unassigned delegate is never invoked.
            try { isKo = UiIsKo != null && UiIsKo(); } catch { }
            // Outside Korean mode, the ko argument is ignored and en is returned as given,
            // including when en is null.
            if (!isKo) return en;
            // Each ?? step is used only when the step before it gives null. When en and ko are
            // both null, Get(null) returns null, so the method returns null.
            return ko ?? Get(en) ?? en;
        }

        /// <summary>
        /// Keys must be the exact English strings that callers pass to Pick or Get. Changing the
        /// wording of an English string elsewhere silently drops its Korean, and the English shows
        /// instead. Some keys are fragments that callers join with other text, such as ": ", ")"
        /// and "Note: ", so spacing inside the key matters. The entries use index initializers,
        /// which call the dictionary's indexer setter. A repeated key therefore does not throw: the
        /// later entry overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>() {
            ["Edit"] = "수정",
            ["Take back"] = "되돌리기",
            ["Private chat"] = "일대일 대화",
            ["Private chat · beta"] = "일대일 대화 · 베타",
            ["End talk"] = "대화 종료",
            ["End the talk to assess and sync persuasion. The game still checks its budget and other requirements before opening contract talks."] = "대화를 끝내고 설득 결과를 평가해 게임에 반영합니다. 계약 협상을 열기 전에 게임이 예산 등 다른 조건을 따로 확인합니다.",
            ["(Closing the chat also ends the talk: settling what it changed…)"] = "(채팅을 닫으면 대화도 종료됩니다: 대화로 바뀐 내용을 정리하는 중…)",
            ["To"] = "대상",
            ["Auto"] = "자동",
            ["Player"] = "선수",
            ["Agent"] = "에이전트",
            ["Both"] = "둘 다",
            ["Staff"] = "스탭",
            ["Board"] = "운영진",
            ["Club"] = "구단",
            ["Send contract"] = "계약서 보내기",
            ["Send"] = "보내기",
            ["Working in the game, one moment…"] = "게임에서 처리 중입니다. 잠시만 기다려 주세요…",
            ["(Working in the game: wait until it is done)"] = "(게임에서 처리 중: 끝날 때까지 기다려 주세요)",
            ["(This is your own profile: there is nobody to talk to here. Open a staff member's or a player's page and press \"Private chat\"; \"Staff\" and \"Board\" work as usual)"] = "(본인 프로필이라 대화할 상대가 없습니다. 스탭이나 선수 페이지를 열고 \"일대일 대화\"를 누르세요. \"스탭\"과 \"운영진\"은 평소처럼 쓸 수 있습니다)",
            ["(Could not read the player's details)"] = "(선수 정보를 읽지 못했습니다)",
            ["(I don't know who you are talking to yet: open the player's page and press \"Private chat\" or F8, then send. To talk to the board or staff, switch \"To\" above. What you typed is still in the box)"] = "(아직 누구와 대화 중인지 모릅니다. 선수 페이지를 열고 \"일대일 대화\"나 F8을 누른 뒤 보내세요. 운영진이나 스탭과 대화하려면 위의 \"대상\"을 바꾸세요. 입력한 내용은 입력창에 그대로 있습니다)",
            ["(The local chat service is not running: Preferences → \"AI Plugin\" → \"Service\" → \"Start\"; this line will be answered once it connects)"] = "(로컬 대화 서비스가 실행 중이 아닙니다: 환경 설정 → \"AI 플러그인\" → \"서비스\" → \"시작\". 연결되면 이 메시지에 답합니다)",
            ["(No contract to send: the negotiation page isn't open, or the table has no terms yet)"] = "(보낼 계약이 없습니다: 협상 화면이 열려 있지 않거나, 표에 아직 조건이 없습니다)",
            ["(Sent the contract on the negotiation table)"] = "(협상 표에 있는 계약을 보냈습니다)",
            ["(The local chat service is not running: Preferences → \"AI Plugin\" → \"Service\" → \"Start\"; the contract will be answered once it connects)"] = "(로컬 대화 서비스가 실행 중이 아닙니다: 환경 설정 → \"AI 플러그인\" → \"서비스\" → \"시작\". 연결되면 계약에 답합니다)",
            ["(Talk ended: settling what it changed…)"] = "(대화 종료: 대화로 바뀐 내용을 정리하는 중…)",
            ["(Talk ended; the chat service is not running, it will be settled once the service runs)"] = "(대화가 끝났습니다. 대화 서비스가 실행 중이 아니어서, 서비스가 켜지면 정리됩니다)",
            ["(Nothing was said yet, nothing to settle)"] = "(아직 한 말이 없어 정리할 내용이 없습니다)",
            ["(That talk has already been settled; it can't be taken back)"] = "(이미 정리가 끝난 대화라 되돌릴 수 없습니다)",
            ["(They are answering; wait until they finish, then take it back)"] = "(상대가 답하는 중입니다. 답이 끝난 뒤에 되돌리세요)",
            ["(What you took back included agreed terms: the registration is cancelled; figures already on the negotiation table stay as they are, please check them)"] = "(되돌린 내용에 합의한 조건이 포함되어 있어 등록이 취소됩니다. 이미 협상 표에 들어간 수치는 그대로이니 직접 확인하세요)",
            ["(Game options already picked for you have taken effect in the game and can't be taken back)"] = "(이미 대신 골라 드린 게임 선택지는 게임에 반영되어 되돌릴 수 없습니다)",
            ["Feedback"] = "피드백",
            ["this click came through the debug bridge and its screenshot switch is off, so no screenshot; click \"Feedback\" yourself to get one"] = "이 클릭은 디버그 브리지를 통해 들어왔고 스크린샷 스위치가 꺼져 있어 스크린샷이 없습니다. 스크린샷이 필요하면 직접 \"피드백\"을 누르세요",
            ["the screenshot didn't work"] = "스크린샷 촬영에 실패했습니다",
            ["the screenshot couldn't be read"] = "스크린샷을 읽을 수 없었습니다",
            ["the screenshot is over 8 MB"] = "스크린샷이 8MB를 넘습니다",
            ["The feedback panel can't open here: there's no game screen to hold the chat column yet. Close the preferences and try \"Feedback\" again once the game is on screen, or press F8 and use \"Feedback\" in the chat header."] = "지금은 피드백 창을 열 수 없습니다: 채팅 칼럼을 담을 게임 화면이 아직 없습니다. 환경 설정을 닫고 게임 화면이 나온 뒤 \"피드백\"을 다시 누르거나, F8을 눌러 채팅 상단의 \"피드백\"을 사용하세요.",
            ["Report a problem"] = "문제 신고",
            ["goes to the author only, never public"] = "작성자에게만 전달되며 공개되지 않습니다",
            ["What went wrong? On which screen, what you did, what you saw:"] = "무엇이 잘못되었나요? 어느 화면에서 무엇을 했고 무엇이 보였는지 적어 주세요:",
            ["Contact (optional)"] = "연락처 (선택)",
            ["QQ, e-mail or forum name, in case the author has a question"] = "QQ, 이메일 또는 포럼 닉네임: 작성자가 질문이 있을 때 연락드립니다",
            ["Attach this screenshot"] = "이 스크린샷 첨부",
            ["Attach the plugin's logs"] = "플러그인 로그 첨부",
            ["Click for the full picture"] = "눌러서 전체 보기",
            ["View the log to send"] = "보낼 로그 보기",
            ["Builds the log that would be attached and opens it in Notepad, so you can read all of it first"] = "첨부될 로그를 만들어 메모장으로 엽니다. 보내기 전에 전체 내용을 확인할 수 있습니다",
            ["Cancel"] = "취소",
            ["No screenshot"] = "스크린샷 없음",
            [" [test mode: fm-llm-test]"] = " [테스트 모드: fm-llm-test]",
            ["Sending…"] = "보내는 중…",
            ["Close"] = "닫기",
            ["The screenshot went with the last one"] = "지난번에는 스크린샷도 함께 보냈습니다",
            ["The last one went without the screenshot (unticked)"] = "지난번에는 스크린샷 없이 보냈습니다 (체크 해제)",
            ["The last one went without the screenshot: sent through the debug bridge with its screenshot switch off"] = "지난번에는 스크린샷 없이 보냈습니다: 스크린샷 스위치가 꺼진 디버그 브리지로 보냈습니다",
            ["The last one had no screenshot"] = "지난번에는 스크린샷이 없었습니다",
            ["This is the screenshot that would be attached · click anywhere to close"] = "첨부될 스크린샷입니다 · 아무 곳이나 누르면 닫힙니다",
            ["Couldn't put the log together: "] = "로그를 만들지 못했습니다: ",
            ["Putting the log together…"] = "로그를 만드는 중…",
            ["Couldn't open the log: "] = "로그를 열지 못했습니다: ",
            ["Please write at least a few words about what went wrong."] = "무엇이 잘못되었는지 최소한 몇 마디는 적어 주세요.",
            ["Sending… (up to 60 seconds)"] = "보내는 중… (최대 60초)",
            [" The screenshot is not attached: this send came through the debug bridge and its screenshot switch is off."] = " 스크린샷은 첨부되지 않았습니다: 이번 전송은 스크린샷 스위치가 꺼진 디버그 브리지를 통해 이루어졌습니다.",
            [" The screenshot was not attached: sent through the debug bridge with its screenshot switch off."] = " 스크린샷은 첨부되지 않았습니다: 스크린샷 스위치가 꺼진 디버그 브리지로 보냈습니다.",
            ["The earlier one: "] = "이전 건: ",
            ["(Reading his details; it goes out as soon as they are in)"] = "(선수 정보를 읽는 중입니다. 정보가 들어오는 대로 보냅니다)",
            ["(His details still aren't in, so it went out anyway: this answer may lack his birth date, age, height and positions)"] = "(아직 선수 정보가 들어오지 않아 그냥 보냈습니다: 이번 답변에는 생년월일, 나이, 키, 포지션이 빠져 있을 수 있습니다)",
            ["(His details aren't in yet: this talk is settled as soon as they are)"] = "(아직 선수 정보가 들어오지 않았습니다: 정보가 들어오는 즉시 이 대화를 정리합니다)",
            ["(Couldn't tell who he is: that talk was not settled)"] = "(상대가 누구인지 알 수 없어 그 대화는 정리되지 않았습니다)",
            ["From this version, \"Anonymous usage statistics\" (formerly \"Count online players\") sends one summary a day with counts and fixed choices only: errors, how often features were used, how fast replies came, the screen-width band, update results. No chats, names or keys. The first one goes out tomorrow at the earliest. Don't want it? Press \"Turn off\", or switch it off in Preferences → AI Plugin."] = "이 버전부터 \"익명 사용 통계\"(\"접속 인원 집계\"에서 이름이 바뀌었습니다)는 하루에 한 번 횟수와 정해진 항목만 요약해 보냅니다: 오류, 기능 사용 횟수, 응답 속도, 화면 너비 구간, 업데이트 결과. 대화 내용, 이름, 키는 보내지 않습니다. 첫 전송은 빨라도 내일입니다. 원하지 않으시면 \"끄기\"를 누르거나 환경 설정 → AI 플러그인에서 끄세요.",
            ["Switched off: nothing will be sent, and what was counted so far is deleted. To switch it on again: Preferences → AI Plugin → Anonymous usage statistics."] = "꺼졌습니다: 더 이상 아무것도 보내지 않으며, 지금까지 집계된 내용도 삭제됩니다. 다시 켜려면 환경 설정 → AI 플러그인 → 익명 사용 통계에서 켜세요.",
            ["Turn off"] = "끄기",
            ["Got it"] = "확인",
            ["Club · "] = "구단 · ",
            ["The club"] = "구단",
            ["(You are discussing an incoming offer with the buying club. After you agree on the terms, the plugin can fill the counteroffer. You submit it and FM decides the outcome.)"] = "(상대 구단의 이적 제의를 논의하는 중입니다. 조건에 합의하면 플러그인이 역제안을 채워 드릴 수 있습니다. 제출은 직접 하시고, 결과는 FM이 결정합니다.)",
            [": "] = ": ",

            // ==== UI updater ========================================
            ["AI Chat · updating"] = "AI 대화 · 업데이트 중",
            ["AI Chat · update failed"] = "AI 대화 · 업데이트 실패",
            ["AI Chat · updated"] = "AI 대화 · 업데이트 완료",
            ["AI Chat · important update"] = "AI 대화 · 중요 업데이트",
            ["AI Chat · update"] = "AI 대화 · 업데이트",
            ["AI Chat"] = "AI 대화",
            ["Retry"] = "다시 시도",
            ["Update now"] = "지금 업데이트",
            ["Downloads, checks the signature and replaces the files without quitting the game: the chat service restarts itself as the new version, the plugin part takes effect at the next game start."] = "게임을 끄지 않고 서명을 확인한 뒤 파일을 교체합니다. 대화 서비스는 스스로 새 버전으로 다시 시작하고, 플러그인 부분은 다음에 게임을 켤 때 적용됩니다.",
            ["  \"Update now\" installs it in the background, no need to quit the game."] = "  \"지금 업데이트\"를 누르면 게임을 끄지 않고 백그라운드에서 설치합니다.",
            ["FM LLM update failed"] = "FM LLM 업데이트 실패",
            [" (the game and the chat are not affected; log: "] = " (게임과 채팅에는 영향이 없습니다. 로그: ",
            [")"] = ")",
            ["Close the chat service's black window, then press \"Start\" in Preferences → AI Plugin."] = "대화 서비스의 검은 창을 닫은 뒤 환경 설정 → AI 플러그인에서 \"시작\"을 누르세요.",
            ["The chat works as before; the plugin is the new version from the next game start."] = "채팅은 이전과 같이 작동하며, 플러그인은 다음에 게임을 켤 때부터 새 버전이 됩니다.",
            ["Running in the background; keep playing. The chat service restarts itself as the new version; the plugin part takes effect at the next game start."] = "백그라운드에서 진행 중이니 계속 플레이하세요. 대화 서비스는 스스로 새 버전으로 다시 시작하고, 플러그인 부분은 다음에 게임을 켤 때 적용됩니다.",
            ["OK"] = "확인",
            ["Hide"] = "숨기기",
            ["Later"] = "나중에",

            // ==== chat service helper ===============================
            ["(The game conversation ended)"] = "(게임 대화가 끝났습니다)",
            ["(could not tell which line)"] = "(어느 줄인지 알 수 없었습니다)",

            // ==== settings window ===================================
            ["The site address is empty"] = "사이트 주소가 비어 있습니다",
            ["The site address is too long"] = "사이트 주소가 너무 깁니다",
            ["The site address can't contain spaces or line breaks"] = "사이트 주소에는 공백이나 줄바꿈을 넣을 수 없습니다",
            ["The site address has non-ASCII characters: copied with something extra?"] = "사이트 주소에 ASCII가 아닌 문자가 있습니다: 복사할 때 다른 내용이 같이 들어갔나요?",
            ["The site address must start with http:// or https://"] = "사이트 주소는 http:// 또는 https://로 시작해야 합니다",
            ["The address can't carry a user name and password (the @ form): put the key in the key box below"] = "주소에 사용자 이름과 비밀번호(@ 형식)를 넣을 수 없습니다: 키는 아래 키 입력란에 넣으세요",
            ["The site address can't contain a semicolon (;)"] = "사이트 주소에는 세미콜론(;)을 넣을 수 없습니다",
            ["The address can't have a ? query or a #: remove them, and put the key in the key box below"] = "주소에 ? 쿼리나 #을 넣을 수 없습니다: 지우고, 키는 아래 키 입력란에 넣으세요",
            ["Can't read the site address: it should look like https://api.example.com/v1"] = "사이트 주소를 해석할 수 없습니다: https://api.example.com/v1 같은 형태여야 합니다",
            ["Part of the address looks like a key: put the key in the key box below"] = "주소의 일부가 키처럼 보입니다: 키는 아래 키 입력란에 넣으세요",
            ["The model name is empty"] = "모델 이름이 비어 있습니다",
            ["The model name can only have letters, digits and . _ : / - and no spaces: copy it as the site lists it"] = "모델 이름에는 영문자, 숫자, . _ : / - 만 쓸 수 있고 공백은 안 됩니다: 사이트에 표시된 그대로 복사하세요",
            ["The model name looks like a key: put the key in the key box"] = "모델 이름이 키처럼 보입니다: 키는 키 입력란에 넣으세요",
            ["The key is empty"] = "키가 비어 있습니다",
            ["The key is too long (over 512 characters): probably pasted the wrong thing"] = "키가 너무 깁니다 (512자 초과): 다른 내용을 붙여넣으신 것 같습니다",
            ["The key has a space, line break or non-ASCII character: paste only the key itself (for a local server that needs none, type any letters or digits, such as local)"] = "키에 공백, 줄바꿈 또는 ASCII가 아닌 문자가 있습니다: 키만 붙여넣으세요 (키가 필요 없는 로컬 서버라면 local 같은 아무 영문자나 숫자를 넣으세요)",
            ["That looks like a variable's name, not a key: paste the key itself"] = "변수 이름처럼 보이며 키가 아닙니다: 키 자체를 붙여넣으세요",
            ["Not sent: no answer in 60 seconds. On a slow connection, try again without the screenshot."] = "전송되지 않았습니다: 60초 안에 응답이 없었습니다. 연결이 느리다면 스크린샷 없이 다시 시도해 보세요.",
            ["Not sent: the screenshot or the logs are too big for the server (HTTP 413). Try without one of them."] = "전송되지 않았습니다: 스크린샷이나 로그가 서버에 비해 너무 큽니다 (HTTP 413). 둘 중 하나를 빼고 시도해 보세요.",
            ["Not sent: too many in a short time (5 per 10 minutes, 20 a day from one network). Please try again later."] = "전송되지 않았습니다: 짧은 시간에 너무 많이 보냈습니다 (같은 네트워크에서 10분에 5건, 하루 20건). 나중에 다시 시도해 주세요.",
            ["Reading player data from the game (his state of mind, morale and relationship written back after talks, club squads)"] = "게임에서 선수 데이터 읽기 (선수의 심리 상태, 사기, 대화 뒤 반영되는 관계, 구단 선수단)",
            ["Registering negotiated contracts (a contract agreed in chat is judged by the game's own rules when submitted and may not be accepted)"] = "협상한 계약 등록 (채팅에서 합의한 계약은 제출할 때 게임 자체 규칙으로 판정되며 거절될 수 있습니다)",
            ["Registering agreed promises (promises agreed in chat are judged by the game's own rules on the promises page and may not be accepted)"] = "합의한 약속 등록 (채팅에서 합의한 약속은 약속 페이지에서 게임 자체 규칙으로 판정되며 거절될 수 있습니다)",
            ["Persuasion and transfer interest (a player won over in chat keeps his transfer interest in the game unchanged)"] = "설득과 이적 관심 (채팅에서 설득한 선수의 이적 관심은 게임에서 그대로 유지됩니다)",
            ["Registering agreed transfer offers (an offer agreed with the selling club is judged by the game's own rules and may be turned down)"] = "합의한 이적 제의 등록 (판매 구단과 합의한 제의는 게임 자체 규칙으로 판정되며 거절될 수 있습니다)",
            ["AI Plugin"] = "AI 플러그인",
            ["Hover over a setting to see what it does here."] = "설정 항목에 마우스를 올리면 여기에서 설명을 볼 수 있습니다.",
            ["Changes apply right away: plugin settings at once, the chat service from the next message."] = "변경 사항은 바로 적용됩니다: 플러그인 설정은 즉시, 대화 서비스는 다음 메시지부터 적용됩니다.",
            ["Couldn't read the chat service's config: "] = "대화 서비스 설정을 읽지 못했습니다: ",
            ["Couldn't save: "] = "저장하지 못했습니다: ",
            ["Pick the game's option for what you type"] = "입력한 내용에 맞는 게임 선택지 고르기",
            ["While a conversation card is open (a player asks to talk, an agent meeting…), what you type is matched to the closest of the game's own options and picked for you; the game settles its effects as usual. Off: chat only, no options picked."] = "대화 카드가 열려 있을 때(선수가 대화를 요청하거나 에이전트와 만날 때 등), 입력한 내용을 게임의 선택지 중 가장 가까운 것에 맞춰 대신 골라 줍니다. 효과는 게임이 평소처럼 처리합니다. 끄면 채팅만 하고 선택지는 고르지 않습니다.",
            ["Fill agreed terms into the negotiation"] = "합의한 조건을 협상에 입력하기",
            ["Wages, contract length, bonuses and other terms agreed with the agent are filled into the game's contract negotiation; when the other side fully accepts, the deal is registered for you too. Off: chat only, you fill in the terms yourself."] = "에이전트와 합의한 급료, 계약 기간, 보너스 등의 조건을 게임의 계약 협상에 입력합니다. 상대가 완전히 수락하면 계약 등록도 대신 해 드립니다. 끄면 채팅만 하고 조건은 직접 입력합니다.",
            ["Add chat promises to the game's promises"] = "채팅에서 한 약속을 게임 약속에 추가하기",
            ["Promises agreed with the agent on the promises page (playing time, penalty taker…) are added to the game's own promises, and the game tracks whether you keep them. Off: only the plugin keeps track of them."] = "약속 페이지에서 에이전트와 합의한 약속(출전 시간, 페널티킥 키커 등)을 게임 자체 약속에 추가하며, 지켰는지는 게임이 추적합니다. 끄면 플러그인만 추적합니다.",
            ["Write morale / relationship back after talks"] = "대화 뒤 사기/관계 반영하기",
            ["After each talk the AI model judges its effect on morale and on his relationship with you (within the limits on the right) and changes the game's values. Off: reported in the chat only, the game is not changed."] = "대화가 끝날 때마다 AI 모델이 사기와 선수와의 관계에 미친 영향을 (오른쪽의 한도 안에서) 판단해 게임 값을 바꿉니다. 끄면 채팅에만 표시되고 게임은 바뀌지 않습니다.",
            ["Long-term memory"] = "장기 기억",
            ["Remembers, per career, who you talked to, about what, and what you promised, so they remember it next time. Off: nothing new is remembered and nothing old is read (nothing is deleted); promises made in chat are no longer noted for checking when due."] = "커리어별로 누구와 무엇에 대해 대화했고 무엇을 약속했는지 기억해 다음에도 기억하게 합니다. 끄면 새로 기억하지 않고 이전 기억도 읽지 않습니다 (삭제되지는 않습니다). 채팅에서 한 약속은 기한이 되어도 확인 대상으로 기록되지 않습니다.",
            ["Check promises when due"] = "기한이 된 약속 확인",
            ["When a promise made in chat (making him captain, say) falls due, checks whether you kept it: kept raises the relationship, broken lowers morale and the relationship (amounts on the right)."] = "채팅에서 한 약속(주장 임명 등)의 기한이 되면 지켰는지 확인합니다. 지켰으면 관계가 오르고, 어겼으면 사기와 관계가 떨어집니다 (수치는 오른쪽).",
            ["Persuading other clubs' players counts"] = "다른 구단 선수 설득 반영",
            ["In a private chat with another club's player, if you clearly win him over and he would consider joining, the game from then on treats him as very interested in your club: once his club accepts a bid, he will be willing to discuss terms. Off: persuading in chat doesn't affect the game (persuasions already noted stop counting too)."] = "다른 구단 선수와의 일대일 대화에서 확실히 설득하고 그 선수도 이적을 고려할 만하면, 이후 게임은 그 선수가 우리 구단에 매우 관심이 있는 것으로 처리합니다. 그 선수의 구단이 제의를 받아들이면 조건 협상에 응하게 됩니다. 끄면 채팅 설득이 게임에 영향을 주지 않습니다 (이미 기록된 설득도 더 이상 반영되지 않습니다).",
            ["Agreed transfer offers are accepted"] = "합의한 이적 제의 수락",
            ["Once you agree terms with the selling club on the transfer offer form, the plugin fills in the form and registers it; after you press Make Offer, the club accepts it as agreed the next time the game processes it. Off: chatting and form filling work as before, but the club decides by the game's own rules; offers registered and not yet answered are cancelled too."] = "판매 구단과 이적 제의서의 조건에 합의하면 플러그인이 서식을 채우고 등록합니다. 제의하기를 누르면 게임이 다음에 처리할 때 구단이 합의대로 수락합니다. 끄면 채팅과 서식 입력은 이전처럼 되지만 구단은 게임 자체 규칙으로 결정합니다. 등록되었지만 아직 답이 없는 제의도 취소됩니다.",
            ["Keep attribute numbers out of replies"] = "답변에서 능력치 숫자 제외",
            ["Players don't know their own 1–20 attribute ratings; when a reply contains such numbers the model rewrites it, and any left are removed."] = "선수는 자신의 1~20 능력치를 모릅니다. 답변에 그런 숫자가 있으면 모델이 다시 쓰고, 남은 숫자는 삭제합니다.",
            ["Chat service"] = "대화 서비스",
            ["Service"] = "서비스",
            ["The chat service is a small program on this PC (service\\run.bat) that passes what you write in the chat to the AI model. When it isn't running, \"Start\" opens its window; closing that window stops it."] = "대화 서비스는 이 PC에서 도는 작은 프로그램(service\\run.bat)으로, 채팅에 쓴 내용을 AI 모델에 전달합니다. 실행 중이 아닐 때 \"시작\"을 누르면 창이 열리며, 그 창을 닫으면 서비스가 멈춥니다.",
            ["Start"] = "시작",
            ["ChatGPT plan"] = "ChatGPT 요금제",
            ["After you sign in with OpenAI's official Sign in with ChatGPT, models such as \"ChatGPT 套餐 · GPT-6.1-Sol\" appear in the model lists. They use your ChatGPT plan's allowance (shared with Codex; check usage and set a weekly limit for FM LLM at chatgpt.com/settings/usage). The button opens a window and your browser; confirm on OpenAI's page, and this page refreshes once you're signed in."] = "OpenAI 공식 \"ChatGPT로 로그인\"으로 로그인하면 모델 목록에 \"ChatGPT 套餐 · GPT-6.1-Sol\" 같은 모델이 나타납니다. 이 모델은 ChatGPT 요금제의 사용량(Codex와 공유)을 쓰며, 사용량 확인과 FM LLM의 주간 한도 설정은 chatgpt.com/settings/usage에서 합니다. 버튼을 누르면 창과 브라우저가 열리고, OpenAI 페이지에서 확인하면 로그인 후 이 페이지가 새로 고쳐집니다.",
            ["Signed in"] = "로그인됨",
            ["Not signed in"] = "로그인 안 됨",
            ["Sign out"] = "로그아웃",
            [" (to switch accounts, sign out and sign in again)"] = " (계정을 바꾸려면 로그아웃한 뒤 다시 로그인하세요)",
            ["The last sign-in failed: "] = "마지막 로그인이 실패했습니다: ",
            ["Self-check"] = "자체 점검",
            ["The plugin relies on the game's internal code to register contracts, change transfer interest and read player data. If a game update moves that code, these features switch themselves off (the game is not affected) and are listed here."] = "플러그인은 계약 등록, 이적 관심 변경, 선수 데이터 읽기를 위해 게임 내부 코드에 의존합니다. 게임 업데이트로 그 코드가 이동하면 해당 기능은 스스로 꺼지며(게임에는 영향이 없습니다) 여기에 표시됩니다.",
            ["All OK"] = "모두 정상",
            ["Version"] = "버전",
            ["Checks fm.sollarel.com for a new version. \"Update\" (or \"Update now\" under the chat title) downloads it in the background, checks the signature and files, then replaces the plugin and the chat service, keeping your settings and chat memory, without quitting the game; progress and the result show in the chat. A running chat service restarts itself as the new version, so its fixes work at once; the plugin part takes effect the next time you start the game."] = "fm.sollarel.com에서 새 버전을 확인합니다. \"업데이트\"(또는 채팅 제목 아래의 \"지금 업데이트\")를 누르면 백그라운드에서 내려받아 서명과 파일을 확인한 뒤, 설정과 채팅 기억은 그대로 두고 게임을 끄지 않은 채 플러그인과 대화 서비스를 교체합니다. 진행 상황과 결과는 채팅에 표시됩니다. 실행 중인 대화 서비스는 스스로 새 버전으로 다시 시작해 수정이 바로 적용되고, 플러그인 부분은 다음에 게임을 켤 때 적용됩니다.",
            [" · checking…"] = " · 확인 중…",
            [" · up to date"] = " · 최신 버전",
            [" · check failed"] = " · 확인 실패",
            ["Check for updates"] = "업데이트 확인",
            ["Update"] = "업데이트",
            ["Updating in the background: progress and the result show in the chat; the chat service restarts itself as the new version, the plugin part after a game restart."] = "백그라운드에서 업데이트 중: 진행 상황과 결과는 채팅에 표시됩니다. 대화 서비스는 스스로 새 버전으로 다시 시작하고, 플러그인 부분은 게임을 다시 켠 뒤 적용됩니다.",
            ["What's new: "] = "새 소식: ",
            ["Write to the author about a problem: \"Feedback\" first takes a picture of the game screen, then opens the feedback panel in the chat column, where you write what happened, leave a contact if you like, and choose whether to attach the screenshot and the plugin's logs (the logs include the chat service's log, i.e. the prompts sent to the AI model and its replies, and the chat column's recent lines; keys and your Windows user name are removed as far as possible; \"View the log to send\" shows it all first). It goes to the author only, never public. The \"Feedback\" button in the chat header does the same."] = "문제를 작성자에게 알리기: \"피드백\"은 먼저 게임 화면을 캡처한 뒤 채팅 칼럼에 피드백 창을 엽니다. 거기에 무슨 일이 있었는지 적고, 원하면 연락처를 남기고, 스크린샷과 플러그인 로그를 첨부할지 고를 수 있습니다 (로그에는 대화 서비스의 로그, 즉 AI 모델에 보낸 프롬프트와 그 답변, 채팅 칼럼의 최근 줄이 포함됩니다. 키와 Windows 사용자 이름은 최대한 제거됩니다. \"보낼 로그 보기\"로 전체를 먼저 볼 수 있습니다). 작성자에게만 전달되며 공개되지 않습니다. 채팅 상단의 \"피드백\" 버튼도 같은 기능입니다.",
            ["Set API key"] = "API 키 설정",
            ["Open folder"] = "폴더 열기",
            ["Use the installer's"] = "설치 프로그램의 것 사용",
            ["Models"] = "모델",
            ["Main model"] = "메인 모델",
            ["Every reply tries this model first; if it fails, the backup models switched on below are tried in order. When you change the main model, the old one takes the new one's place in the backup list. Only models with a model name and their API key environment variable set on this PC are listed (a Codex subscription needs Codex signed in with a ChatGPT account on this PC)."] = "모든 답변은 이 모델을 먼저 시도하고, 실패하면 아래에서 켜 둔 백업 모델을 순서대로 시도합니다. 메인 모델을 바꾸면 이전 모델이 새 모델의 자리를 이어받아 백업 목록에 들어갑니다. 모델 이름과 API 키 환경 변수가 이 PC에 설정된 모델만 목록에 표시됩니다 (Codex 구독은 이 PC의 Codex에 ChatGPT 계정으로 로그인되어 있어야 합니다).",
            ["Main model → "] = "메인 모델 → ",
            ["Same as main"] = "메인과 같음",
            ["Fast model"] = "빠른 모델",
            ["The model for quick decisions: matching what you type to the game's options, sorting board requests and so on. A fast one saves a few seconds of waiting; if it fails, the main model is used."] = "입력한 내용을 게임 선택지에 맞추기, 운영진 요청 분류 등 빠른 판단에 쓰는 모델입니다. 빠른 모델을 쓰면 몇 초 덜 기다리며, 실패하면 메인 모델을 씁니다.",
            ["Fast model → "] = "빠른 모델 → ",
            ["Note: "] = "참고: ",
            ["Backup models (in order)"] = "백업 모델 (순서대로)",
            ["Backup added: "] = "백업 추가: ",
            ["Backup removed: "] = "백업 제거: ",
            ["Chat service features"] = "대화 서비스 기능",
            ["On: "] = "켜기: ",
            ["Off: "] = "끄기: ",
            ["Plugin (in game)"] = "플러그인 (게임 내)",
            ["Follow the game"] = "게임 설정 따르기",
            ["Plugin language"] = "플러그인 언어",
            ["The language of the plugin's text and of the replies. Follow the game: Chinese if the game or Windows is in Chinese, otherwise Korean if the game or Windows is in Korean, otherwise English."] = "플러그인 문구와 답변에 쓸 언어입니다. 게임 설정 따르기: 게임이나 Windows가 중국어면 중국어, 그렇지 않고 한국어면 한국어, 아니면 영어를 씁니다.",
            ["When the game opens a conversation (a player comes to your office, an agent asks to meet…), the chat switches to that person so you can reply by typing."] = "게임이 대화를 시작하면(선수가 사무실로 찾아오거나 에이전트가 만남을 요청하는 등) 채팅이 그 사람에게 자동으로 연결되어 바로 입력해 답할 수 있습니다.",
            ["Join talks automatically"] = "대화 자동 연결",
            ["Block game shortcuts while typing"] = "입력 중에는 게임 단축키 막기",
            ["While the cursor is in the chat box, the game's keyboard shortcuts (save, search, jumping to screens…) are switched off; they come back when you leave the box."] = "입력창에 커서가 있는 동안에는 게임 키보드 단축키(저장, 검색, 화면 이동 등)가 꺼지며, 입력창을 벗어나면 다시 켜집니다.",
            ["Block shortcuts while typing"] = "입력 중 단축키 막기",
            ["Check for new versions at start"] = "시작 시 새 버전 알림",
            ["Checks once in the background for a new version after the game starts; if there is one, a notice pops up at the bottom right and \"Update now\" installs it in the background without quitting the game; the \"AI Chat\" button turns orange and the chat header has \"Update now\" too. Off: no notice for normal versions, only for ones marked important (fixes for serious problems); with \"Anonymous usage statistics\" and \"Update automatically\" both off as well, it doesn't check at start at all. Applies from the next game start."] = "게임을 시작한 뒤 백그라운드에서 한 번 새 버전을 확인합니다. 새 버전이 있으면 오른쪽 아래에 알림이 뜨고, \"지금 업데이트\"를 누르면 게임을 끄지 않고 백그라운드에서 설치합니다. \"AI 대화\" 버튼이 주황색으로 바뀌고 채팅 상단에도 \"지금 업데이트\"가 나타납니다. 끄면 일반 버전은 알리지 않고 중요 표시가 된 버전(심각한 문제 수정)만 알립니다. \"익명 사용 통계\"와 \"자동 업데이트\"도 모두 꺼져 있으면 시작할 때 아예 확인하지 않습니다. 다음에 게임을 켤 때부터 적용됩니다.",
            ["Update automatically"] = "자동 업데이트",
            ["On by default (since 0.29.5). When upgrading from 0.29.4, a previously disabled automatic update setting is turned on once; switching it off yourself afterwards is respected. When there is a new version, it is downloaded and checked in the background and installed once no talk is going on; a running chat service restarts itself as the new version, so its fixes work at once, and the plugin part takes effect at the next game start. The chat says when it's done, or why it failed. If certificate verification still fails, it downloads without verifying the certificate, but the release signature and package SHA-256 must pass before installation. Off: you are told, and \"Update now\" installs it. Applies at once."] = "기본으로 켜져 있습니다 (0.29.5부터). 0.29.4에서 올라오는 경우 꺼져 있던 자동 업데이트가 한 번 켜지며, 그 뒤에 직접 끄면 그대로 유지됩니다. 새 버전이 있으면 백그라운드에서 내려받아 확인하고, 대화 중이 아닐 때 설치합니다. 실행 중인 대화 서비스는 스스로 새 버전으로 다시 시작해 수정이 바로 적용되고, 플러그인 부분은 다음에 게임을 켤 때 적용됩니다. 완료되면 채팅에서 알려 주고, 실패하면 이유를 알려 줍니다. 인증서 검증이 계속 실패하면 인증서를 검증하지 않고 내려받지만, 배포 서명과 설치 파일 SHA-256이 통과해야만 설치합니다. 끄면 알림만 받고 \"지금 업데이트\"를 눌러야 설치합니다. 바로 적용됩니다.",
            ["Anonymous usage statistics"] = "익명 사용 통계",
            ["While the game runs, tells the download site every 5 minutes that this copy is running (the online count), and once a day sends anonymous counts: errors (failed model calls by reason, plugin errors), how often features were used (who you talked to, contract auto-fill, hooks letting deals through, persuasion results, feedback), time bands for model replies and loading a save, the screen-width band, whether the chat makes room, the game's and the plugin's language, whether updates worked. Only counts and fixed choices, never chats, player or club names, saves, keys, file paths or accounts. For the heartbeat the server keeps a salted hash of the IP and the country code, never the IP; for the daily counts no IP, hash or country. While it is on, the game also looks once at start for an important update, even with \"Check for new versions at start\" off. Switching it off applies at once: nothing more is sent and counts not sent yet are deleted."] = "게임이 실행되는 동안 5분마다 다운로드 사이트에 이 사본이 실행 중이라고 알리고(접속 인원), 하루에 한 번 익명 집계를 보냅니다: 오류(실패한 모델 호출의 원인별 횟수, 플러그인 오류), 기능 사용 횟수(누구와 대화했는지, 계약 자동 입력, 후크가 거래를 통과시킨 횟수, 설득 결과, 피드백), 모델 응답과 저장 파일 불러오기의 소요 시간 구간, 화면 너비 구간, 채팅이 자리를 비켜 주는지 여부, 게임과 플러그인의 언어, 업데이트 성공 여부. 횟수와 정해진 항목만 보내며 대화 내용, 선수나 구단 이름, 저장 파일, 키, 파일 경로, 계정은 절대 보내지 않습니다. 접속 신호에 대해 서버는 IP의 솔트 해시와 국가 코드만 보관하고 IP는 보관하지 않으며, 일일 집계에는 IP, 해시, 국가를 남기지 않습니다. 켜져 있으면 \"시작 시 새 버전 알림\"이 꺼져 있어도 게임 시작 때 중요 업데이트가 있는지 한 번 확인합니다. 끄면 바로 적용되어 더 이상 아무것도 보내지 않으며, 아직 보내지 않은 집계는 삭제됩니다.",
            ["F8 shows / hides the chat"] = "F8로 채팅 열기/닫기",
            ["F8 shows / hides the chat. Switch it off if F8 clashes with other software, and use the \"AI Chat\" button at the bottom right."] = "F8로 채팅을 열고 닫습니다. 다른 소프트웨어의 F8과 충돌하면 끄고, 오른쪽 아래의 \"AI 대화\" 버튼을 사용하세요.",
            ["Show the \"Private chat\" button on player and staff pages"] = "선수·스탭 페이지에 “일대일 대화” 버튼 표시",
            ["Private chat button on player and staff pages"] = "선수·스탭 페이지의 “일대일 대화” 버튼",
            ["Adds a \"Private chat\" button next to the menu button on player and staff pages. Switch it off if a third-party skin lays that area out differently and the button disturbs the page; open the chat with F8 or the \"AI Chat\" button at the bottom right instead. Buttons already added disappear at once. Applies at once."] = "선수와 스탭 페이지의 메뉴 버튼 옆에 “일대일 대화” 버튼을 추가합니다. 서드파티 스킨이 이 부분을 다르게 배치해서 버튼 때문에 화면이 어긋난다면 이 옵션을 끄고, F8 키나 오른쪽 아래의 “AI 대화” 버튼으로 채팅을 여세요. 이미 추가된 버튼은 바로 사라집니다. 바로 적용됩니다.",
            ["(The \"Private chat\" button and F8 are both off: the chat can now only be opened with the \"AI Chat\" button at the bottom right)"] = "(“일대일 대화” 버튼과 F8이 모두 꺼져 있습니다. 이제 오른쪽 아래의 “AI 대화” 버튼으로만 채팅을 열 수 있습니다)",
            ["Shrink the game to make room while the chat is open"] = "채팅이 열려 있는 동안 게임 화면을 줄여 자리 만들기",
            ["Shrink the game to make room"] = "게임 화면을 줄여 자리 만들기",
            ["(Off now) If switched on: "] = "(현재 꺼짐) 켜면: ",
            ["Use the original chat window"] = "원래 채팅창 사용",
            ["Brings back the single-column chat from before the redesign: flush to the screen edge, without the contacts list or avatars. You can switch back at any time; the chat history and your settings are kept. Applies at once."] = "켜면 채팅창이 개편 전의 단일 열 모양으로 돌아가 화면 가장자리에 붙고, 명단과 프로필 사진은 표시되지 않습니다. 언제든 새 화면으로 다시 바꿀 수 있으며, 대화 기록과 설정은 그대로 유지됩니다. 바로 적용됩니다.",
            ["Most one talk can change"] = "한 번의 대화로 바뀔 수 있는 최대치",
            ["Morale (0–20 scale)"] = "사기 (0~20 단위)",
            ["How far the AI model can raise or lower morale when a talk ends. Morale runs 0–20 in the game; 2 is about one level."] = "대화가 끝날 때 AI 모델이 사기를 올리거나 내릴 수 있는 최대 폭입니다. 게임에서 사기는 0~20이며, 2가 대략 한 단계입니다.",
            ["Relationship (0–100 scale)"] = "관계 (0~100 단위)",
            ["How far the AI model can raise or lower his relationship with you (0–100) when a talk ends."] = "대화가 끝날 때 AI 모델이 선수와 나의 관계(0~100)를 올리거나 내릴 수 있는 최대 폭입니다.",
            ["Promises falling due"] = "기한이 된 약속",
            ["Kept: relationship +"] = "지켰을 때: 관계 +",
            ["How much the relationship rises when a promise made in chat is kept."] = "채팅에서 한 약속을 지켰을 때 관계가 오르는 정도입니다.",
            ["Broken: morale"] = "어겼을 때: 사기",
            ["How much morale drops when a promise is broken (negative)."] = "약속을 어겼을 때 사기가 떨어지는 정도입니다 (음수).",
            ["Broken: relationship"] = "어겼을 때: 관계",
            ["How much the relationship drops when a promise is broken (negative)."] = "약속을 어겼을 때 관계가 떨어지는 정도입니다 (음수).",
            ["Unrealistic terms blocked"] = "비현실적인 조건 차단",
            ["Lowest wage (× their ask)"] = "최저 급료 (상대 요구 × 배수)",
            ["A weekly wage below this multiple of the agent's first ask is not filled in, and the agent is asked to change it."] = "에이전트가 처음 요구한 금액의 이 배수보다 낮은 주급은 입력하지 않고, 에이전트에게 바꾸도록 요청합니다.",
            ["Highest wage (× their ask)"] = "최고 급료 (상대 요구 × 배수)",
            ["A weekly wage above this multiple of the agent's first ask is not filled in."] = "에이전트가 처음 요구한 금액의 이 배수보다 높은 주급은 입력하지 않습니다.",
            ["Other amounts, lowest (× current)"] = "그 외 금액 최저 (현재 × 배수)",
            ["Signing-on fees, bonuses and other amounts below this multiple of the value currently in the negotiation are not filled in."] = "협상에 현재 들어 있는 값의 이 배수보다 낮은 계약금, 보너스 등 다른 금액은 입력하지 않습니다.",
            ["Other amounts, highest (× current)"] = "그 외 금액 최고 (현재 × 배수)",
            ["Signing-on fees, bonuses and other amounts above this multiple of the value currently in the negotiation are not filled in."] = "협상에 현재 들어 있는 값의 이 배수보다 높은 계약금, 보너스 등 다른 금액은 입력하지 않습니다.",
            ["Longest contract (years)"] = "최장 계약 기간 (년)",
            ["A contract longer than this is not filled in."] = "이보다 긴 계약은 입력하지 않습니다.",
            ["Lowest release clause (× value)"] = "최저 바이아웃 (× 선수 가치)",
            ["A release clause below this multiple of the player's value is not filled in, so you can't be talked into a bargain-price clause."] = "선수 가치의 이 배수보다 낮은 바이아웃 조항은 입력하지 않으므로, 헐값의 조항에 넘어가지 않습니다.",
            ["Deepest bond: largest pay cut"] = "가장 두터운 유대: 최대 연봉 삭감",
            ["How much less than his current wage a player with the deepest bond (an excellent relationship, years together, a manager with great standing) accepts at a renewal. An ordinary bond means no cut, a poor one a higher price; the model judges the bond from the game's relationship, years and reputation."] = "가장 두터운 유대(훌륭한 관계, 오랜 동행, 명성 높은 감독)를 가진 선수가 재계약에서 현재 주급보다 얼마나 적게 받아들이는지입니다. 보통의 유대는 삭감이 없고, 나쁜 관계는 더 비싼 값을 요구합니다. 모델이 게임의 관계, 함께한 햇수, 명성으로 유대를 판단합니다.",

            // ==== self-check (short lines) ==========================
            ["Running"] = "실행 중",
            ["Busy (waiting for the model)"] = "작업 중 (모델 응답 대기)",
            ["Starting…"] = "시작하는 중…",
            ["Not running"] = "실행 중 아님",

            // ==== account buttons ===================================
            ["Opened the sign-out window."] = "로그아웃 창을 열었습니다.",
            ["Opened the sign-in window and your browser: confirm on OpenAI's page, and this page refreshes when you're done."] = "로그인 창과 브라우저를 열었습니다: OpenAI 페이지에서 확인하면 끝난 뒤 이 페이지가 새로 고쳐집니다.",
            ["Couldn't open the sign-in window: "] = "로그인 창을 열지 못했습니다: ",
            ["FM LLM chat service"] = "FM LLM 대화 서비스",
            ["Opened the chat service window; it connects in a few seconds. Closing that window stops the service."] = "대화 서비스 창을 열었습니다. 몇 초 뒤에 연결됩니다. 그 창을 닫으면 서비스가 멈춥니다.",
            ["Couldn't start: "] = "시작하지 못했습니다: ",
            ["On"] = "켬",
            ["Off"] = "끔",
            ["(none)"] = "(없음)",
            [" (unavailable)"] = " (사용 불가)",
            ["There's no \"设置API密钥.bat\" there yet: use \"设置API密钥 Set API key.bat\" in the install package, or start the chat service once first."] = "아직 \"设置API密钥.bat\" 파일이 없습니다: 설치 패키지의 \"设置API密钥 Set API key.bat\" 파일을 사용하거나, 먼저 대화 서비스를 한 번 시작하세요.",
            ["Couldn't open the folder: "] = "폴더를 열지 못했습니다: ",
            ["sign in to ChatGPT first"] = "먼저 ChatGPT에 로그인하세요",
            ["sign in to Codex first"] = "먼저 Codex에 로그인하세요",

            // ==== settings: third-party site ========================
            ["Third-party site (your own API)"] = "서드파티 사이트 (내 API)",
            ["Type your own relay or API site here instead of editing config.json and running the set-key script. Most relays are \"OpenAI-compatible\"; the official Claude API, or a site that only offers the Claude format, is \"Claude format\"; a site whose docs say /responses is \"OpenAI Responses\". Local servers such as LM Studio or Ollama need no key: type any letters or digits in the key box (local, say)."] = "config.json을 편집하고 키 설정 스크립트를 실행하는 대신, 직접 쓰는 릴레이나 API 사이트를 여기에 입력하세요. 대부분의 릴레이는 \"OpenAI 호환\"이고, 공식 Claude API나 Claude 형식만 제공하는 사이트는 \"Claude 형식\", 문서에 /responses라고 적힌 사이트는 \"OpenAI Responses\"입니다. LM Studio나 Ollama 같은 로컬 서버는 키가 필요 없으니 키 입력란에 아무 영문자나 숫자(예: local)를 넣으세요.",
            ["Interface"] = "인터페이스",
            ["Which API format the site speaks: OpenAI-compatible (address + /chat/completions, the most common), Claude format (address + /v1/messages), OpenAI Responses (address + /responses). A wrong choice makes the test say 404."] = "사이트가 쓰는 API 형식입니다: OpenAI 호환(주소 + /chat/completions, 가장 흔함), Claude 형식(주소 + /v1/messages), OpenAI Responses(주소 + /responses). 잘못 고르면 테스트에서 404가 나옵니다.",
            ["Site address"] = "사이트 주소",
            ["The API address the site gives you, starting with http:// or https://, e.g. https://api.example.com/v1. OpenAI-compatible and Responses addresses usually end in /v1 (a bare host gets /v1 added); a Claude-format address has no /v1 (it is removed if you type it). No user name, password or ? parameters in the address: the key goes in the key box below."] = "사이트가 알려 주는 API 주소로, http:// 또는 https://로 시작합니다. 예: https://api.example.com/v1. OpenAI 호환과 Responses 주소는 보통 /v1로 끝나며 (호스트만 입력하면 /v1이 붙습니다), Claude 형식 주소에는 /v1이 없습니다 (입력하면 제거됩니다). 주소에 사용자 이름, 비밀번호, ? 매개변수는 넣지 마세요: 키는 아래 키 입력란에 넣습니다.",
            ["Model name"] = "모델 이름",
            ["The model's name on the site, exactly as the site lists it, e.g. gpt-4o-mini, deepseek-chat, claude-sonnet-4-5."] = "사이트에 표시된 모델 이름을 그대로 입력하세요. 예: gpt-4o-mini, deepseek-chat, claude-sonnet-4-5.",
            ["Key"] = "키",
            ["Your API key from the site (just paste it, Ctrl+V). The box shows dots only; empty keeps the saved key. It is kept only in the Windows user variable FMLLM_CUSTOM_KEY on this PC, never written to config.json, and never shown in the chat, the logs or feedback. The box is emptied after \"Save and test\"."] = "사이트에서 받은 API 키입니다 (그냥 붙여넣기, Ctrl+V). 입력란에는 점만 표시되며, 비워 두면 저장된 키를 유지합니다. 키는 이 PC의 Windows 사용자 변수 FMLLM_CUSTOM_KEY에만 저장되고 config.json에는 쓰이지 않으며, 채팅, 로그, 피드백에도 표시되지 않습니다. \"저장 후 테스트\" 뒤에는 입력란이 비워집니다.",
            ["A key is saved; to change it, paste a new one"] = "키가 저장되어 있습니다. 바꾸려면 새 키를 붙여넣으세요",
            ["No key saved yet"] = "아직 저장된 키가 없습니다",
            ["Save"] = "저장",
            ["\"Save and test\" stores the address, model and key, then has the chat service make one real call to the site (it answers one word; 30 seconds at most). Only if that works is the main model switched to this site; on failure it is saved but the main model stays. \"Remove this site\" deletes the entry and the saved key; where the main or fast model was this site, the first model that still works takes its place, and it is simply dropped from the backup list."] = "\"저장 후 테스트\"는 주소, 모델, 키를 저장한 뒤 대화 서비스가 사이트에 실제 호출을 한 번 보냅니다 (한 단어로 답하며 최대 30초). 성공해야만 메인 모델이 이 사이트로 바뀌고, 실패하면 저장은 되지만 메인 모델은 그대로입니다. \"이 사이트 제거\"는 항목과 저장된 키를 삭제하며, 메인 모델이나 빠른 모델이 이 사이트였다면 아직 작동하는 첫 번째 모델이 그 자리를 대신하고, 백업 목록에서는 그냥 빠집니다.",
            ["Save and test"] = "저장 후 테스트",
            ["Remove this site"] = "이 사이트 제거",
            ["No key yet: paste the key the site gave you in the key box (for a local server that needs none, type any letters, such as local)"] = "아직 키가 없습니다: 사이트에서 받은 키를 키 입력란에 붙여넣으세요 (키가 필요 없는 로컬 서버라면 local 같은 아무 영문자를 넣으세요)",
            ["The address and model are saved, but the key could not be saved (the Windows user variable can't be written), so the site is not usable yet and the main model is not switched: "] = "주소와 모델은 저장되었지만 키를 저장하지 못했습니다 (Windows 사용자 변수에 쓸 수 없음). 그래서 사이트를 아직 쓸 수 없고 메인 모델도 바뀌지 않았습니다: ",
            ["Saved, main model not switched: the chat service is too old to know this test (update, then press \"Save and test\" again)"] = "저장했지만 메인 모델은 바뀌지 않았습니다: 대화 서비스가 너무 오래되어 이 테스트를 모릅니다 (업데이트한 뒤 \"저장 후 테스트\"를 다시 누르세요)",
            ["Saved, main model not switched: no test result came back (the chat service may be busy; press \"Save and test\" again in a moment)"] = "저장했지만 메인 모델은 바뀌지 않았습니다: 테스트 결과가 오지 않았습니다 (대화 서비스가 바쁠 수 있으니 잠시 뒤 \"저장 후 테스트\"를 다시 누르세요)",
            [". Note: the main model is this site right now and it doesn't work; pick another on the \"Main model\" row above"] = ". 참고: 지금 메인 모델이 이 사이트인데 작동하지 않습니다. 위의 \"메인 모델\" 줄에서 다른 모델을 고르세요",
            ["Saved, main model not switched: "] = "저장했지만 메인 모델은 바뀌지 않았습니다: ",
            ["Main model → third-party site"] = "메인 모델 → 서드파티 사이트",
            ["Removed the third-party site"] = "서드파티 사이트를 제거했습니다",
            ["The entry is gone but the saved key could not be deleted: "] = "항목은 사라졌지만 저장된 키를 삭제하지 못했습니다: ",
            [". No other model works, so the main model is empty now: set a key for another model, then pick one on the \"Main model\" row"] = ". 작동하는 다른 모델이 없어 메인 모델이 비었습니다: 다른 모델의 키를 설정한 뒤 \"메인 모델\" 줄에서 고르세요",

            // ==== reasons ===========================================
            ["the game passed no player"] = "게임에서 선수가 전달되지 않았습니다",
            ["another save was loaded"] = "다른 저장 파일이 불러와졌습니다",
            ["the offer's commit wasn't seen"] = "제의의 확정 동작을 확인하지 못했습니다",
            ["the offer answered is not the object committed"] = "답변한 제의가 확정된 개체가 아닙니다",
            ["the offer's number differs from the 开价"] = "제의의 번호가 \"제안하기\"를 누를 때와 다릅니다",
            ["the fee is lower than at 开价"] = "이적료가 \"제안하기\"를 누를 때보다 낮습니다",
            ["the players in exchange changed"] = "교환 선수가 바뀌었습니다",
            ["the player is no longer at the selling club"] = "그 선수는 더 이상 판매 구단 소속이 아닙니다",
            ["the selling club lately agreed to (or named) a higher price to you; the game remembers it and turns down a lower bid within 30 days. The plugin doesn't touch that record, so the game judges this offer"] = "판매 구단이 최근 더 높은 가격에 동의했거나 그 가격을 제시했습니다. 게임이 이를 기억하고 30일 안에는 더 낮은 제의를 거절합니다. 플러그인은 그 기록을 건드리지 않으므로 게임이 이 제의를 판정합니다",
            ["the offer has no clubs"] = "제의에 구단이 없습니다",
            ["plugin error: left to the game"] = "플러그인 오류: 게임에 맡깁니다",
            ["the plugin couldn't take part in this answer; the game decided"] = "플러그인이 이번 답변에 참여하지 못했고 게임이 결정했습니다",
            ["plugin error"] = "플러그인 오류",
            ["the offer's number couldn't be read (game updated?)"] = "제의의 번호를 읽을 수 없었습니다 (게임이 업데이트되었나요?)",
            ["the offer was not made from the registered form"] = "등록된 서식에서 낸 제의가 아닙니다",
            ["the form was changed before 开价"] = "\"제안하기\"를 누르기 전에 서식이 바뀌었습니다",
            ["the offer couldn't be read"] = "제의를 읽을 수 없었습니다",
            ["the form was left right after 开价, before it could be checked"] = "서식을 \"제안하기\"를 누른 직후, 확인되기 전에 떠났습니다",
            ["the offer changed after 开价 (fee, add-ons or players in exchange)"] = "\"제안하기\"를 누른 뒤에 제의가 바뀌었습니다 (이적료, 추가 금액 또는 교환 선수)",
            ["the form was changed after 开价"] = "\"제안하기\"를 누른 뒤에 서식이 바뀌었습니다",
            ["the player is gone (another save loaded?)"] = "선수가 사라졌습니다 (다른 저장 파일을 불러왔나요?)",
            ["the form at 开价 was not the registered package"] = "\"제안하기\"를 누를 때의 서식이 등록된 패키지가 아니었습니다",
            ["the form closed before 开价 could be checked"] = "\"제안하기\"를 확인하기 전에 서식이 닫혔습니다",
            ["the game's offer evaluation code wasn't found (game updated?)"] = "게임의 제의 평가 코드를 찾지 못했습니다 (게임이 업데이트되었나요?)",
            ["he isn't in the plugin's player index"] = "플러그인의 선수 색인에 없습니다",
            ["no selling club"] = "판매 구단이 없습니다",
            ["your club isn't known"] = "내 구단을 알 수 없습니다",
            ["the offer form isn't open"] = "제의 서식이 열려 있지 않습니다",
            ["the open offer form is not for this player"] = "열려 있는 제의 서식이 이 선수의 것이 아닙니다",
            ["the fee on the form couldn't be read"] = "서식의 이적료를 읽을 수 없었습니다",

            // ==== updater messages ==================================
            ["(The update did not start: "] = "(업데이트가 시작되지 않았습니다: ",
            ["Couldn't start the update: "] = "업데이트를 시작하지 못했습니다: ",
            ["Couldn't start the updater: "] = "업데이터를 시작하지 못했습니다: ",
            ["Already updating"] = "이미 업데이트 중입니다",
            ["The chat service is running and is an older version that can't restart itself after the update: close its black window first, then update (from this version on, you won't need to)"] = "대화 서비스가 실행 중이며 업데이트 뒤 스스로 다시 시작할 수 없는 오래된 버전입니다: 먼저 검은 창을 닫고 업데이트하세요 (이 버전부터는 필요 없습니다)",
            [" (no progress for a long time; the network may be down)"] = " (오랫동안 진행이 없습니다. 네트워크가 끊겼을 수 있습니다)",
            ["Already up to date"] = "이미 최신 버전입니다",
            ["Update failed: "] = "업데이트 실패: ",
            ["Updated automatically to"] = "자동으로 업데이트됨:",
            ["Updated to"] = "업데이트됨:",
            ["(Already up to date)"] = "(이미 최신 버전입니다)",
            ["The update list is not right (its signature doesn't match, or it is malformed) and was ignored: nothing is offered or installed"] = "업데이트 목록이 올바르지 않아(서명이 맞지 않거나 형식이 잘못됨) 무시했습니다: 아무것도 제공되거나 설치되지 않습니다",
            ["Can't reach the update server (timed out)"] = "업데이트 서버에 연결할 수 없습니다 (시간 초과)",
            ["Developer setup (the chat service wasn't installed from the package), so no automatic updates"] = "개발자 설정(대화 서비스를 패키지로 설치하지 않음)이므로 자동 업데이트가 없습니다",
            ["Developer setup (test files in the chat service folder), so no automatic updates"] = "개발자 설정(대화 서비스 폴더에 테스트 파일이 있음)이므로 자동 업데이트가 없습니다",
            ["Developer setup (the plugin wasn't installed from the package), so no automatic updates"] = "개발자 설정(플러그인을 패키지로 설치하지 않음)이므로 자동 업데이트가 없습니다",
            ["update.bat not found: please reinstall from the package"] = "update.bat을 찾을 수 없습니다: 패키지에서 다시 설치하세요",
            ["Couldn't check how this copy was installed: "] = "이 사본이 어떻게 설치되었는지 확인하지 못했습니다: ",
            ["Close the chat service's black window first, then press Update (the update replaces its files)"] = "먼저 대화 서비스의 검은 창을 닫은 뒤 업데이트를 누르세요 (업데이트가 그 파일들을 교체합니다)",
            ["Couldn't open the update window: "] = "업데이트 창을 열지 못했습니다: ",
            ["this line"] = "이 말",
            ["the contract"] = "이 계약",
            ["settling this talk"] = "이 대화 정리",
            ["The talk ended"] = "대화가 끝났습니다",
            ["You picked a native option"] = "게임 선택지를 선택하셨습니다",
            ["OpenAI-compatible"] = "OpenAI 호환",
            ["Claude format"] = "Claude 형식",
            ["OpenAI Responses"] = "OpenAI Responses",
        };
    }
}
