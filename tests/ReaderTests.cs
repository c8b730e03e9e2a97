/*
 * Each test writes a small XML desktop to a temporary file, points UIA_DESKTOP at it, and starts
 * the built win-context-reader.exe under mono. It then parses the single JSON object printed on
 * standard output and checks its fields. Run does the process work, and Read and Terminal wrap the
 * elements under test in a standard window before calling it. No state is shared between tests:
 * each run gets its own file, and the file is deleted once the process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// Each test runs the built win-context-reader.exe under Mono the way its
// callers start it, on a small desktop that the test writes for the stand-in
// UIA_DESKTOP, and reads the one JSON object it prints.
public class ReaderTests
{
    const string Conversation = "<Text Name='You'>How long does the frame need to cure?</Text><Text Name='Assistant'>Forty-eight hours at room temperature.</Text>";
    const string ConversationText = "How long does the frame need to cure?\nForty-eight hours at room temperature.";

    // "exit" and "raw" join the parsed keys: the exit code and the printed bytes.
    static Dictionary<string, object> Run(string desktop, params string[] args)
    {
        // The arguments are appended unquoted and joined by single spaces, so an argument must not
        // contain a space.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, desktop);
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "win-context-reader.exe") + "\" " + string.Join(" ", args));
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["UIA_DESKTOP"] = file;
        using (var process = Process.Start(start))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // leave both processes waiting on each other.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            File.Delete(file);
            // JavaScriptSerializer gives a Dictionary for a JSON object, int for small whole
            // numbers and object[] for arrays, which is what the casts and Assert.Equal calls
            // below expect. Output that is not a JSON object fails this cast. A printed "exit" or
            // "raw" key would be overwritten just after.
            var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(output);
            json["exit"] = process.ExitCode;
            json["raw"] = output;
            return json;
        }
    }

    // Window 0x20A, in front, holding the elements; read with --hwnd 0x20A unless other arguments are given.
    static Dictionary<string, object> Read(string elements, params string[] args)
    {
        // The window is also the foreground window, so focus flags inside it count as in-window
        // focus, and ProcessId 7 is inherited by every element below it.
        return Run("<Desktop ForegroundWindow='0x20A'><Window NativeWindowHandle='0x20A' ProcessId='7'>" + elements + "</Window></Desktop>",
            args.Length > 0 ? args : new[] { "--hwnd", "0x20A" });
    }

    static Dictionary<string, object> Terminal(string buffer)
    {
        // There is no ForegroundWindow attribute here. The Button gives the program a control name
        // to report, and the Pane carries the terminal buffer.
        return Run("<Desktop><Window NativeWindowHandle='0x30B' ClassName='CASCADIA_HOSTING_WINDOW_CLASS'><Button Name='Claude Opus'/>"
            + "<Pane ClassName='TermControl' IsTextPatternAvailable='true'>" + buffer + "</Pane></Window></Desktop>", "--hwnd", "0x30B");
    }

    [Fact]
    public void Arguments_NoHandleIsBadArgsWithExitTwo()
    {
        // No arguments are passed at all.
        var json = Run("<Desktop/>");
        Assert.Equal(false, json["ok"]);
        Assert.Equal("bad-args", json["reason"]);
        Assert.Equal(2, json["exit"]);
        Assert.True(json["ms"] is int);
    }

    [Fact]
    public void Arguments_DecimalHandle()
    {
        // 522 is 0x20A in decimal (2×256 + 10), so this names the same window that Read builds.
        Assert.Equal(ConversationText, Read("<Pane IsTextPatternAvailable='true'>" + Conversation + "</Pane>", "--hwnd", "522")["text"]);
    }

    [Fact]
    public void WindowGate_NoWindowAndMinimized()
    {
        var gone = Read("", "--hwnd", "0x999");
        Assert.Equal("no-window", gone["reason"]);
        Assert.Equal(0, gone["exit"]);
        // Neither result is a failure: both reasons still come with exit code 0.
        var minimized = Run("<Desktop><Window NativeWindowHandle='0x20A' WindowVisualState='Minimized'/></Desktop>", "--hwnd", "0x20A");
        Assert.Equal("minimized", minimized["reason"]);
        Assert.Equal(0, minimized["exit"]);
    }

    [Fact]
    public void Terminal_BufferWithTrailingBlanksStripped()
    {
        // "&gt;" decodes to ">" in the XML. The expected text shows trailing spaces removed from
        // each line and the final newline dropped.
        var json = Terminal("PS C:\\src&gt; git status   \nOn branch main      \n");
        Assert.Equal(true, json["ok"]);
        Assert.Equal("terminal", json["source"]);
        Assert.Equal("PS C:\\src> git status\nOn branch main", json["text"]);
    }

    [Fact]
    public void Terminal_UnderTwentyUsefulCharactersIsNoTextWithControls()
    {
        // The buffer holds seven non-blank characters followed by twenty spaces, and it still
        // yields no text. The terminal's Button name is reported even so.
        var json = Terminal("PS C:\\&gt;                    ");
        Assert.Equal("no-text", json["reason"]);
        Assert.Equal(new object[] { "Claude Opus" }, (object[])json["controls"]);
    }

    [Fact]
    public void Conversation_AroundTheFocusedComposer()
    {
        // The composer's own text node lies inside the main landmark, yet the expected text leaves
        // it out. The draft is the Value with its surrounding spaces trimmed.
        var json = Read("<Document IsTextPatternAvailable='true'><Text>Sidebar</Text><Group LocalizedControlType='main' IsTextPatternAvailable='true'>" + Conversation
            + "<Edit Name='Message' HasKeyboardFocus='true' Value=' and in the cold? '>and in the cold?</Edit></Group></Document>");
        Assert.Equal(true, json["focusInWindow"]);
        Assert.Equal("Edit", json["focusedType"]);
        Assert.Equal("Message", json["focusedName"]);
        Assert.Equal("main", json["source"]);
        Assert.Equal("and in the cold?", json["draft"]);
        Assert.Equal(ConversationText, json["text"]);
    }

    [Fact]
    public void Conversation_MainLandmarkThroughTheDocumentRange_ElseTheWholeDocument()
    {
        // Unlike the previous test, this Group offers no Text pattern of its own. The expected
        // "main" text still excludes the Sidebar.
        var main = Read("<Document IsTextPatternAvailable='true'><Text>Sidebar</Text><Group LocalizedControlType='main'>" + Conversation
            + "</Group><Edit HasKeyboardFocus='true'/></Document>");
        Assert.Equal("main", main["source"]);
        Assert.Equal(ConversationText, main["text"]);
        // With no landmark, the whole Document is read, Sidebar included. The empty Edit adds no
        // text nodes.
        var whole = Read("<Document IsTextPatternAvailable='true'><Text>Sidebar</Text>" + Conversation + "<Edit HasKeyboardFocus='true'/></Document>");
        Assert.Equal("document", whole["source"]);
        Assert.Equal("Sidebar\n" + ConversationText, whole["text"]);
    }

    [Fact]
    public void Conversation_RichComposerNestedInTheDocument()
    {
        // The focused composer is itself a Document holding 600 characters, and the expected draft
        // keeps only the first 500.
        var json = Read("<Document IsTextPatternAvailable='true'>" + Conversation + "<Document HasKeyboardFocus='true' IsTextPatternAvailable='true'>"
            + new string('x', 600) + "</Document></Document>");
        Assert.Equal("Document", json["focusedType"]);
        Assert.Equal(new string('x', 500), json["draft"]);
        Assert.Equal("document", json["source"]);
    }

    [Fact]
    public void Fallbacks_AnotherWindowInFront_TheLongestDocument()
    {
        // The foreground window is 0x30B, not the one read. So the focused Edit yields no draft,
        // and of the two Documents, the 76-character conversation beats "Short text".
        var json = Run("<Desktop ForegroundWindow='0x30B'><Window NativeWindowHandle='0x20A' ProcessId='7'>"
            + "<Document IsTextPatternAvailable='true'>Short text<Edit HasKeyboardFocus='true' Value='a draft'/></Document>"
            + "<Document IsTextPatternAvailable='true'>" + Conversation + "</Document></Window><Window NativeWindowHandle='0x30B'/></Desktop>", "--hwnd", "0x20A");
        Assert.Equal(false, json["focusInWindow"]);
        Assert.False(json.ContainsKey("draft"));
        Assert.Equal("document", json["source"]);
        Assert.Equal(ConversationText, json["text"]);
    }

    [Fact]
    public void Fallbacks_TextPatternHolder_ThenNames_ThenNoText()
    {
        Assert.Equal("text-pattern", Read("<Pane IsTextPatternAvailable='true'>" + Conversation + "</Pane>")["source"]);
        // The duplicate Text name appears once in the expected result, and the Button's name is
        // left out. A single short name ("Hello") is expected to give no text.
        var names = Read("<Text Name='First message here'/><Text Name='First message here'/><Hyperlink Name='a link to the docs'/>"
            + "<Button Name='A button'/><ListItem Name='An item in a list'/>");
        Assert.Equal("names", names["source"]);
        Assert.Equal("First message here\na link to the docs\nAn item in a list", names["text"]);
        Assert.Equal("no-text", Read("<Text Name='Hello'/>")["reason"]);
    }

    [Fact]
    public void PasswordField_NoText()
    {
        // The Document holds a readable conversation, but the focused password Edit makes the
        // whole result a refusal without a text key.
        var json = Read("<Document IsTextPatternAvailable='true'>" + Conversation + "<Edit IsPassword='true' HasKeyboardFocus='true' Value='hunter2'/></Document>");
        Assert.Equal("password-field", json["reason"]);
        Assert.False(json.ContainsKey("text"));
    }

    [Fact]
    public void AddressBar_HostAndFirstPathSegment()
    {
        // The scheme is dropped, and both host and first path segment come out lower-cased. The
        // Firefox value has no scheme, so the port stays in the host, and its 32-character first
        // segment is not reported.
        var chromium = Read("<Edit ClassName='OmniboxViewViews' Value='https://Chat.Example.com/C/42'/>");
        Assert.Equal("chat.example.com", chromium["urlHost"]);
        Assert.Equal("c", chromium["urlPath"]);
        var firefox = Read("<Edit AutomationId='urlbar-input' Value='localhost:8080/a-segment-far-too-long-to-report'/>");
        Assert.Equal("localhost:8080", firefox["urlHost"]);
        Assert.False(firefox.ContainsKey("urlPath"));
    }

    [Fact]
    public void AddressBar_FocusedOrHoldingASearchQuery_NoAddress()
    {
        // A focused address bar and a value that is plain words, not an address, both leave out
        // urlHost.
        Assert.False(Read("<Edit ClassName='OmniboxViewViews' HasKeyboardFocus='true' Value='https://chat.example.com/'/>").ContainsKey("urlHost"));
        Assert.False(Read("<Edit ClassName='OmniboxViewViews' Value='how to cure a frame'/>").ContainsKey("urlHost"));
    }

    [Fact]
    public void ModelPickers_NearTheComposerFirst_NoneFromASidebar()
    {
        // The expected list takes the SplitButton's selected item and the ComboBox's Value from
        // the Group around the focused Edit first. It then adds "Gemini 2.5 Pro" but not "Go Pro".
        // Buttons inside the navigation landmark or a list item are excluded.
        var json = Read("<Document IsTextPatternAvailable='true'>" + Conversation
            + "<Group LocalizedControlType='navigation'><Button Name='GPT-4 chat'/></Group><List><ListItem><Button Name='Claude chat'/></ListItem></List>"
            + "<Button Name='Gemini 2.5 Pro'/><Button Name='Go Pro'/>"
            + "<Group><SplitButton Name='Mode' IsExpandCollapsePatternAvailable='true' IsSelectionPatternAvailable='true'><ListItem Name='Thinking' IsSelected='true'/></SplitButton>"
            + "<ComboBox Name='Model' Value='GPT-4o'/><Group><Edit HasKeyboardFocus='true'/></Group></Group></Document>");
        Assert.Equal(new object[] { "Mode: Thinking", "Model: GPT-4o", "Gemini 2.5 Pro" }, (object[])json["controls"]);
    }

    [Fact]
    public void Output_LongTextKeepsItsTail_MaxCharsClampedOrDefault()
    {
        // The text is 5 + 300 + 5 = 310 characters long.
        string text = "head " + new string('x', 300) + " tail";
        // The expected text is the last 200 characters, so a --max-chars of 5 has to be raised to
        // 200. "chars" still reports the full 310.
        var clamped = Read("<Pane IsTextPatternAvailable='true'>" + text + "</Pane>", "--hwnd", "0x20A", "--max-chars", "5");
        Assert.Equal(true, clamped["truncated"]);
        Assert.Equal(text.Length, clamped["chars"]);
        Assert.Equal(text.Substring(text.Length - 200), clamped["text"]);
        // "many" is not a number, and the full 310 characters come back untruncated.
        var whole = Read("<Pane IsTextPatternAvailable='true'>" + text + "</Pane>", "--hwnd", "0x20A", "--max-chars", "many");
        Assert.Equal(false, whole["truncated"]);
        Assert.Equal(text, whole["text"]);
    }

    [Fact]
    public void Output_StringsEscapedAsJson()
    {
        // In the XML, &quot; and &#1; decode to a quote and U+0001, and the C# "\t" is a real tab.
        var json = Read("<Pane IsTextPatternAvailable='true'>Say &quot;hi&quot; to C:\\temp\tnow&#1;\u2028next line</Pane>");
        Assert.Equal("Say \"hi\" to C:\\temp\tnow\u0001\u2028next line", json["text"]);
        Assert.Contains("Say \\\"hi\\\" to C:\\\\temp\\tnow\\u0001\\u2028next line", (string)json["raw"]);
    }

    [Fact]
    public void TimeLimit_TimeoutWithoutText_PartialWithText()
    {
        var stalled = Read("<Button Hung='true'/><Pane IsTextPatternAvailable='true'>" + Conversation + "</Pane>", "--hwnd", "0x20A", "--max-ms", "500");
        Assert.Equal("timeout", stalled["reason"]);
        Assert.Equal(0, stalled["exit"]);
        Assert.InRange((int)stalled["ms"], 500, 2400);
        // The address bar and the main landmark come before the hung Button in the tree. The text
        // read before the stall is expected back, flagged as partial.
        var partial = Read("<Edit ClassName='OmniboxViewViews' Value='https://chat.example.com/'/><Document IsTextPatternAvailable='true'>"
            + "<Group LocalizedControlType='main' IsTextPatternAvailable='true'>" + Conversation + "</Group><Edit HasKeyboardFocus='true'/><Button Hung='true'/></Document>",
            "--hwnd", "0x20A", "--max-ms", "500");
        Assert.Equal(true, partial["partial"]);
        Assert.Equal(ConversationText, partial["text"]);
    }
}
