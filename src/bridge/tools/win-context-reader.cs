using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;

// Reads what a window shows to the user through UI Automation, for the
// context-slots feature: a terminal's buffer, the document around the focused
// composer, a page's main landmark, any text-pattern holder, and as a last
// resort the concatenated element names.
// Arguments:   --hwnd N [--max-chars 12000] [--max-ms 2500]
//
// One stdout JSON object: {"ok","text","source","chars","truncated","ms",...},
// or {"ok":false,"reason":...} when nothing useful was found. Exit code is 0,
// or 2 when no window handle was given.
//
// TIMEOUT DISCIPLINE: every UIA call can stall. Work runs on a background
// thread; if it is still running at --max-ms the process prints what it has
// and exits.

static class Program
{
    // Caps on work and output.
    const int MaxFetchChars = 400000;
    const int MaxCandidates = 12;
    const int MaxControls = 24;
    const int MaxNameNodes = 4000;
    const int MaxDraftChars = 500;
    const int ComposerLevels = 5;      // plausible picker containers per side

    // Model names strong enough to admit a control away from the composer.
    static readonly Regex StrongModel = new Regex(@"gpt|claude|sonnet|opus|haiku|gemini|grok|llama|qwen|mistral|deepseek|\bo[1-9]\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static int maxChars = 12000;
    static int maxMs = 2500;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static readonly object gate = new object();
    /// <summary>
    /// Shared by the worker and the main thread. Every read and write goes through gate.
    /// </summary>
    static readonly Dictionary<string, object> result = new Dictionary<string, object>();
    const uint GA_ROOT = 2;
    static bool printed;

    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    // Looser: model names plus the generic words a model picker carries.
    static readonly Regex ModelLike = new Regex(@"gpt|claude|sonnet|opus|haiku|fable|gemini|grok|llama|qwen|mistral|deepseek|\bo[1-9]\b|\bmodel\b|\bauto\b|\bpro\b|\bthinking\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Condition ControlCondition = new OrCondition(
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.SplitButton),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem));

    [MTAThread]
    static int Main(string[] args)
    {
        var hwnd = IntPtr.Zero;
        Console.OutputEncoding = new UTF8Encoding(false);
        for (int i = 0; i < args.Length; i++)
        {
            // A flag with no value gets "", so the parse falls back to the default.
            string next = i + 1 < args.Length ? args[i + 1] : "";
            if (args[i] == "--hwnd") { hwnd = new IntPtr(ParseHandle(next)); i++; }
            else if (args[i] == "--max-chars") { maxChars = Clamp(ParseInt(next, maxChars), 200, 60000); i++; }
            else if (args[i] == "--max-ms") { maxMs = Clamp(ParseInt(next, maxMs), 200, 10000); i++; }
        }
        if (hwnd == IntPtr.Zero) { Set("ok", false); Set("reason", "bad-args"); return Print(2); }
        if (!IsWindow(hwnd)) { Set("ok", false); Set("reason", "no-window"); return Print(0); }
        if (IsIconic(hwnd)) { Set("ok", false); Set("reason", "minimized"); return Print(0); }

        var worker = new Thread(() => Work(hwnd));
        worker.IsBackground = true;
        worker.Start();

        // Join returns false once maxMs passes. The worker is a background thread, so returning
        // from Main ends the process even while a UIA call is still blocked inside it.
        if (!worker.Join(maxMs))
        {
            // UIA stalled. Report what is there now instead of waiting.
            lock (gate)
            {
                // Text that was already stored stays in the output, flagged as partial. Without
                // text, the reply becomes a timeout, even if the worker had set other keys.
                if (!result.ContainsKey("text"))
                {
                    result["ok"] = false;
                    result["reason"] = "timeout";
                }
                else result["partial"] = true;
            }
        }
        return Print(0);
    }

    static void Work(IntPtr hwnd)
    {
        try
        {
            AutomationElement root = null;
            try { root = AutomationElement.FromHandle(hwnd); } catch { }
            if (root == null) { Set("ok", false); Set("reason", "no-window"); return; }
            int rootPid = Safe(() => root.Current.ProcessId, 0);

            AutomationElement focused = null;
            try { focused = AutomationElement.FocusedElement; } catch { }
            bool focusInWindow = false;
            if (focused != null)
            {
                // When the keyboard focus is inside this window, its element
                // leads to the composer and the conversation around it.
                focusInWindow = IsInside(focused, root, rootPid, hwnd);
                Set("focusInWindow", focusInWindow);
                if (focusInWindow)
                {
                    Set("focusedType", ShortType(focused));
                    Set("focusedName", Clip(Safe(() => focused.Current.Name, ""), 80));
                    // A focused password field stops all reading, including the address bar, draft
                    // and controls.
                    if (Safe(() => focused.Current.IsPassword, false)) { Set("ok", false); Set("reason", "password-field"); return; }
                }
            }

            // The browser's address bar tells which site is open.
            ReadAddressBar(root);

            // The composer's unsent draft, reported on its own.
            var composer = focusInWindow ? ComposerOf(focused) : null;
            string draft = composer == null ? null : DraftOf(composer);
            if (draft != null) Set("draft", draft.Length > MaxDraftChars ? draft.Substring(0, MaxDraftChars) : draft);

            string text = null, source = null;
            AutomationElement content = null;

            // 1. Terminals expose their entire screen buffer as one text node.
            string windowClass = Safe(() => root.Current.ClassName, "");
            // The TermControl search runs only for this window class. Other windows skip the
            // terminal step.
            AutomationElement terminal = windowClass == "CASCADIA_HOSTING_WINDOW_CLASS" ? Safe(() =>
                root.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ClassNameProperty, "TermControl")), null) : null;
            if (terminal != null)
            {
                // Strip the trailing blanks each row is padded with.
                string terminalText = TextOf(terminal);
                // Removes spaces and tabs before each line break and at the end. For example, "ls
                // \r\nok  " becomes "ls\r\nok".
                if (terminalText != null) terminalText = Regex.Replace(terminalText, @"[ \t]+(?=\r?\n|$)", "");
                if (Useful(terminalText)) { text = terminalText; source = "terminal"; }
                else
                {
                    // Nothing else in a terminal window holds the text.
                    Set("ok", false);
                    Set("reason", "no-text");
                    // Controls are still reported for a terminal with no text. There is no
                    // composer here, so only strong model names or pickers qualify.
                    ReadControls(root, null);
                    return;
                }
            }

            // 2. The outermost text document the focused element sits in.
            if (text == null && terminal == null) content = focusInWindow ? DocumentAbove(focused) : null;

            // 3. Otherwise the document with the longest text.
            if (text == null && content == null)
                content = LongestOf(root, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

            // 4. Inside that document, the main landmark first, then the
            // whole document.
            if (text == null && content != null)
            {
                string mainText = MainLandmarkText(content);
                if (Useful(mainText)) { text = mainText; source = "main"; }
                else
                {
                    string t = TextOf(content);
                    if (Useful(t)) { text = t; source = "document"; }
                }
            }

            // 5. Fallback: any text-pattern holder.
            if (text == null)
            {
                var tp = LongestOf(root, new PropertyCondition(AutomationElement.IsTextPatternAvailableProperty, true));
                string t = tp == null ? null : TextOf(tp);
                if (Useful(t)) { text = t; source = "text-pattern"; }
            }

            // 6. Last resort: concatenated names.
            if (text == null)
            {
                string t = NamesOf(content ?? root);
                if (Useful(t)) { text = t; source = "names"; }
            }

            if (text != null && !string.IsNullOrEmpty(draft) && source != "terminal")
            {
                // The draft is rendered below the conversation, so cut its
                // last occurrence before the text is judged.
                int at = text.LastIndexOf(draft, StringComparison.Ordinal);
                // The full draft is removed here, not the 500-character copy stored above. Only
                // the last match is cut. For example, "...hi there\nhi" with draft "hi" becomes
                // "...hi there\n".
                if (at >= 0) text = text.Remove(at, draft.Length);
            }
            // Removing the draft can leave fewer than 20 meaningful characters, so the text is
            // judged again.
            if (text != null && !Useful(text)) text = null;

            if (text == null) { Set("ok", false); Set("reason", "no-text"); }
            else
            {
                string full = text.TrimEnd();
                bool truncated = full.Length > maxChars;
                lock (gate)
                {
                    result["ok"] = true;
                    result["source"] = source;
                    result["chars"] = full.Length;
                    result["truncated"] = truncated;
                    // Keep the TAIL: the newest messages.
                    result["text"] = truncated ? full.Substring(full.Length - maxChars) : full;
                }
            }
            // With no focused composer, the last edit in the content stands in for it.
            // LastEdit(null) gives null, so only the whole-scope pass runs.
            ReadControls(content ?? root, composer ?? LastEdit(content));
        }
        catch (Exception)
        {
            // An "ok" that was already set is kept, so a late failure does not turn a found text
            // into an error.
            lock (gate) { if (!result.ContainsKey("ok")) { result["ok"] = false; result["reason"] = "error"; } }
        }
    }

    static bool Useful(string text)
    {
        // Text needs at least 20 characters after trimming to count. Whitespace-only or tiny
        // results fall through to the next source.
        return text != null && text.Trim().Length >= 20;
    }

    static bool IsInside(AutomationElement element, AutomationElement root, int rootPid, IntPtr hwnd)
    {
        try
        {
            // When another window is in front, the focused element is not ours.
            if (GetAncestor(GetForegroundWindow(), GA_ROOT) != hwnd) return false;
            // Same process counts as inside without walking the tree. The foreground check above
            // already limits this to the target window.
            if (element.Current.ProcessId == rootPid) return true;
            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement up = element;
            for (int i = 0; i < 60 && up != null; i++)
            {
                if (Automation.Compare(up, root)) return true;
                up = walker.GetParent(up);
            }
        }
        catch { }
        return false;
    }

    // The document ancestor of the focused element that offers a text
    // pattern, chosen by relation rather than by size.
    static AutomationElement DocumentAbove(AutomationElement element)
    {
        try
        {
            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement up = element;
            AutomationElement best = null;
            for (int i = 0; i < 60 && up != null; i++)
            {
                // Inner documents are overwritten as the walk climbs, so the outermost
                // text-pattern document inside 60 levels is returned.
                if (up.Current.ControlType == ControlType.Document && HasTextPattern(up)) best = up;   // keep climbing: the outermost one wins
                up = walker.GetParent(up);
            }
            return best;
        }
        catch { return null; }
    }

    static AutomationElement LongestOf(AutomationElement root, Condition condition)
    {
        try
        {
            var found = root.FindAll(TreeScope.Descendants, condition);
            AutomationElement best = null;
            int bestLen = 0, inspected = 0;
            foreach (AutomationElement el in found)
            {
                // At most 12 candidates are read, since each one fetches up to MaxFetchChars of
                // text. Ties keep the earlier element.
                if (++inspected > MaxCandidates) break;
                string t = TextOf(el);
                int len = t == null ? 0 : t.Trim().Length;
                if (len > bestLen) { best = el; bestLen = len; }
            }
            return best;
        }
        catch { return null; }
    }

    static bool HasTextPattern(AutomationElement element)
    {
        try { object p; return element.TryGetCurrentPattern(TextPattern.Pattern, out p); }
        catch { return false; }
    }

    static string TextOf(AutomationElement element)
    {
        try
        {
            object p;
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out p)) return null;
            return ((TextPattern)p).DocumentRange.GetText(MaxFetchChars);
        }
        catch { return null; }
    }

    // Text of the element the page declares as its main landmark.
    static string MainLandmarkText(AutomationElement doc)
    {
        try
        {
            var main = doc.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "main"));
            if (main == null) return null;
            string all = TextOf(main);
            if (Useful(all)) return all;                      // ONE round trip when the landmark has its own text
            object p;
            if (!doc.TryGetCurrentPattern(TextPattern.Pattern, out p)) return null;
            // Used when the landmark has no text pattern of its own, or too little text. The
            // document's range is clipped to the landmark's span.
            return ((TextPattern)p).RangeFromChild(main).GetText(MaxFetchChars);   // the document's range over the landmark
        }
        catch { return null; }
    }

    // Last resort: names of text, link and list-item elements, newline-joined,
    // with consecutive duplicates dropped.
    static string NamesOf(AutomationElement root)
    {
        try
        {
            var condition = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Hyperlink),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            var found = root.FindAll(TreeScope.Descendants, condition);
            var builder = new StringBuilder();
            string previous = null;
            int inspected = 0;
            foreach (AutomationElement el in found)
            {
                if (++inspected > MaxNameNodes) break;
                string name = Safe(() => el.Current.Name, "");
                // Only consecutive repeats are dropped. The same name appearing again later is
                // kept.
                if (string.IsNullOrWhiteSpace(name) || name == previous) continue;
                builder.Append(name).Append('\n');
                previous = name;
            }
            return builder.ToString();
        }
        catch { return null; }
    }

    // The browser's own address bar answers "which site is open". Only the
    // host and the first path segment are reported.
    static void ReadAddressBar(AutomationElement root)
    {
        try
        {
            var condition = new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new OrCondition(
                    new PropertyCondition(AutomationElement.ClassNameProperty, "OmniboxViewViews"),
                    new PropertyCondition(AutomationElement.AutomationIdProperty, "urlbar-input")));
            var bar = root.FindFirst(TreeScope.Descendants, condition);
            if (bar == null) return;
            // A bar the user is typing into holds their input, not the address.
            if (Safe(() => bar.Current.HasKeyboardFocus, false)) return;
            object p;
            if (!bar.TryGetCurrentPattern(ValuePattern.Pattern, out p)) return;
            string url = ((ValuePattern)p).Current.Value ?? "";
            url = Regex.Replace(url.Trim(), @"^[a-z][a-z0-9+.-]*://", "", RegexOptions.IgnoreCase);
            // Input with a space is a search query, not an address, so nothing is reported.
            if (url.Length == 0 || url.IndexOf(' ') >= 0) return;      // a query, not an address
            // The limit of 3 splits off the host and the next piece. For example,
            // "example.com/chat/x?y" gives host "example.com" and segment "chat".
            var parts = url.Split(new[] { '/', '?', '#' }, 3);
            string host = parts[0].ToLowerInvariant();
            // Only a host of letters, digits, dots and hyphens with an optional port is reported.
            if (!Regex.IsMatch(host, @"^[a-z0-9.-]+(:\d+)?$")) return;
            Set("urlHost", Clip(host, 80));
            // The first segment is reported only when it is 1 to 24 word characters.
            if (parts.Length > 1 && Regex.IsMatch(parts[1], @"^[A-Za-z0-9_-]{1,24}$"))
                Set("urlPath", parts[1].ToLowerInvariant());
        }
        catch { }
    }

    static AutomationElement ComposerOf(AutomationElement focused)
    {
        try
        {
            var type = focused.Current.ControlType;
            if (type == ControlType.Edit) return focused;
            // A focused Document counts as a composer only when another Document lies above it. A
            // focused top-level document yields null.
            if (type == ControlType.Document)             // a rich composer nested inside another document
            {
                TreeWalker walker = TreeWalker.ControlViewWalker;
                AutomationElement up = walker.GetParent(focused);
                for (int i = 0; i < 60 && up != null; i++)
                {
                    if (up.Current.ControlType == ControlType.Document) return focused;
                    up = walker.GetParent(up);
                }
            }
        }
        catch { }
        return null;
    }

    // Without a focused composer, the last edit in the document stands in
    // for it.
    static AutomationElement LastEdit(AutomationElement doc)
    {
        if (doc == null) return null;
        try
        {
            var edits = doc.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            return edits.Count == 0 ? null : edits[edits.Count - 1];
        }
        catch { return null; }
    }

    // The Value pattern first, the Text pattern for composers that serve
    // only that.
    static string DraftOf(AutomationElement composer)
    {
        try
        {
            if (composer.Current.IsPassword) return null;
            object p;
            if (composer.TryGetCurrentPattern(ValuePattern.Pattern, out p))
                return (((ValuePattern)p).Current.Value ?? "").Trim();
            if (composer.TryGetCurrentPattern(TextPattern.Pattern, out p))
                return (((TextPattern)p).DocumentRange.GetText(MaxNameNodes) ?? "").Trim();
        }
        catch { }
        return null;
    }

    // The prefetched subtree walk, one round trip instead of one per control.
    static AutomationElementCollection FindControls(AutomationElement scope)
    {
        var request = new CacheRequest();
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.IsExpandCollapsePatternAvailableProperty);
        request.Add(AutomationElement.IsValuePatternAvailableProperty);
        request.Add(AutomationElement.IsSelectionPatternAvailableProperty);
        // The cache is active only for this FindAll. Later Cached reads use the fetched values,
        // while Current reads and pattern calls still cost a round trip each.
        using (request.Activate()) return scope.FindAll(TreeScope.Descendants, ControlCondition);
    }

    static bool CachedFlag(AutomationElement element, AutomationProperty property)
    {
        // A value that is not a bool, including the false fallback for a failed read, counts as
        // false.
        object flag = Safe(() => element.GetCachedPropertyValue(property), false);
        return flag is bool && (bool)flag;
    }

    static bool IsPicker(AutomationElement element)
    {
        // Custom as fallback means a failed read is never taken for a ComboBox. Only the
        // expand/collapse flag can still make it a picker.
        ControlType type = Safe(() => element.Cached.ControlType, ControlType.Custom);
        return type == ControlType.ComboBox
            || CachedFlag(element, AutomationElement.IsExpandCollapsePatternAvailableProperty);
    }

    // A combobox or expander shows its CURRENT choice through Value or
    // Selection rather than its Name.
    static string PickerValue(AutomationElement element)
    {
        try
        {
            object p;
            if (CachedFlag(element, AutomationElement.IsValuePatternAvailableProperty)
                && element.TryGetCurrentPattern(ValuePattern.Pattern, out p))
                return Clip(((ValuePattern)p).Current.Value, 60);
            if (CachedFlag(element, AutomationElement.IsSelectionPatternAvailableProperty)
                && element.TryGetCurrentPattern(SelectionPattern.Pattern, out p))
            {
                var selected = ((SelectionPattern)p).Current.GetSelection();
                if (selected.Length > 0) return Clip(selected[0].Current.Name, 60);
            }
        }
        catch { }
        return "";
    }

    static bool InSidebar(AutomationElement element)
    {
        try
        {
            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement up = walker.GetParent(element);
            for (int i = 0; i < 25 && up != null; i++)
            {
                ControlType t = up.Current.ControlType;
                if (t == ControlType.ListItem || t == ControlType.TreeItem || t == ControlType.Tree
                    || t == ControlType.Hyperlink) return true;
                // A Document ends the climb as not-sidebar. Any list item, tree or link before it
                // marks a sidebar.
                if (t == ControlType.Document) return false;      // reached the app's own surface
                // Matched against the localized control type string, as "main" is in
                // MainLandmarkText.
                if (up.Current.LocalizedControlType == "navigation") return true;
                up = walker.GetParent(up);
            }
        }
        catch { }
        return false;
    }

    static void AddControl(List<object> names, HashSet<string> seen, AutomationElement element, bool nearComposer)
    {
        if (names.Count >= MaxControls) return;
        string name = Clip(Safe(() => element.Cached.Name, ""), 200);
        bool picker = IsPicker(element);
        string value = picker ? PickerValue(element) : "";
        // Example: name "Model GPT-4" with value "gpt-4" drops the value, so the label is not
        // "Model GPT-4: gpt-4".
        if (value.Length > 0 && name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0) value = "";
        bool modelish = ModelLike.IsMatch(name) || ModelLike.IsMatch(value);
        if (name.Length == 0 && value.Length == 0) return;
        // Names over 60 characters are rejected even when they mention a model. This keeps long
        // sentences and message text out.
        if (name.Length > 60 || !modelish) return;
        // Away from the composer only a picker or a plainly named model counts,
        // and nothing from a sidebar.
        if (!nearComposer && !picker && !StrongModel.IsMatch(name)) return;
        if (!nearComposer && InSidebar(element)) return;
        string label = value.Length > 0 ? (name.Length > 0 ? name + ": " + value : value) : name;
        if (seen.Add(label)) names.Add(label);
    }

    // Model pickers and similar controls: first the levels around the
    // composer, widening until one yields a control, then the whole scope.
    static void ReadControls(AutomationElement root, AutomationElement composer)
    {
        try
        {
            var names = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (composer != null)
            {
                TreeWalker walker = TreeWalker.ControlViewWalker;
                AutomationElement up = walker.GetParent(composer);
                for (int i = 0; i < ComposerLevels && up != null; i++)
                {
                    var found = FindControls(up);
                    // A level with more than 60 controls is treated as too broad to be the
                    // composer's surroundings, and widening stops.
                    if (found.Count > 60) break;
                    int before = names.Count;
                    foreach (AutomationElement el in found) AddControl(names, seen, el, true);
                    // Stops at the first level that yields a control. Outer levels would only add
                    // controls further from the composer.
                    if (names.Count > before) break;
                    up = walker.GetParent(up);
                }
            }
            // Publishes the near-composer controls before the slower whole-scope pass, so a
            // timeout still reports them. The copy keeps Print from serialising the list while the
            // worker keeps adding to names outside the lock.
            Set("controls", new List<object>(names));
            // The whole-scope pass sees the near-composer controls again. The case-insensitive
            // label set keeps them from being listed twice.
            foreach (AutomationElement el in FindControls(root))
            {
                if (names.Count >= MaxControls) break;
                AddControl(names, seen, el, false);
            }
            Set("controls", new List<object>(names));
        }
        catch { }
    }

    static string ShortType(AutomationElement element)
    {
        string full = Safe(() => element.Current.ControlType.ProgrammaticName, "");
        int dot = full.LastIndexOf('.');
        // For example, "ControlType.Edit" becomes "Edit".
        return dot < 0 ? full : full.Substring(dot + 1);
    }

    static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch { return fallback; }
    }

    // Collapse whitespace BEFORE cutting.
    static string Clip(string text, int max)
    {
        if (text == null) return "";
        // Whitespace is collapsed first, so max counts visible characters. For example, "a\n\n  b"
        // becomes "a b" before cutting.
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Length <= max ? text : text.Substring(0, max);
    }

    static long ParseHandle(string value)
    {
        long parsed;
        // A "0x" prefix is read as hex. Anything unparsable gives 0, which Main reports as
        // bad-args with exit code 2.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return long.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
    }

    static int ParseInt(string value, int fallback)
    {
        int parsed;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
    }

    static int Clamp(int value, int low, int high) { return Math.Max(low, Math.Min(high, value)); }

    static void Set(string key, object value)
    {
        lock (gate) result[key] = value;
    }

    // Exactly one JSON object on stdout, no BOM.
    static int Print(int code)
    {
        lock (gate)
        {
            // The whole result is written under gate, so a worker that is still running cannot
            // change it mid-serialisation. The flag makes any later Print a no-op that only
            // returns the code.
            if (printed) return code;
            printed = true;
            result["ms"] = (int)clock.ElapsedMilliseconds;
            var json = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, object> kv in result)
            {
                if (!first) json.Append(',');
                first = false;
                AppendString(json, kv.Key);
                json.Append(':');
                AppendValue(json, kv.Value);
            }
            json.Append('}');
            // The raw stdout stream gets explicit UTF-8 bytes without a BOM, whatever the
            // console's own encoding.
            var stream = Console.OpenStandardOutput();
            var bytes = new UTF8Encoding(false).GetBytes(json.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
        return code;
    }

    static void AppendValue(StringBuilder json, object value)
    {
        if (value == null) json.Append("null");
        else if (value is bool) json.Append((bool)value ? "true" : "false");
        else if (value is int) json.Append(((int)value).ToString(CultureInfo.InvariantCulture));
        else if (value is List<object>)
        {
            json.Append('[');
            var items = (List<object>)value;
            for (int i = 0; i < items.Count; i++) { if (i > 0) json.Append(','); AppendValue(json, items[i]); }
            json.Append(']');
        }
        else AppendString(json, value.ToString());
    }

    static void AppendString(StringBuilder json, string text)
    {
        json.Append('"');
        foreach (char c in text)
        {
            if (c == '"') json.Append("\\\"");
            else if (c == '\\') json.Append("\\\\");
            else if (c == '\n') json.Append("\\n");
            else if (c == '\r') json.Append("\\r");
            else if (c == '\t') json.Append("\\t");
            else if (c < 0x20) json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else if (c == 0x2028 || c == 0x2029) json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else json.Append(c);
        }
        json.Append('"');
    }
}
