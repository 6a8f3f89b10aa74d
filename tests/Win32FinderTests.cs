using Oblera.Win32Channel;
using Oblera.Win32Channel.Win32Finder;
using Oblera.Windows.Native;

namespace Oblera.Tests;

/// <summary>
/// One form with the controls the win32Finder jobs act on, shared by the tests.
/// </summary>
public sealed class Win32Window : IDisposable
{
    public TestForm Window { get; }
    public int Clicks;
    public Keys ClickModifiers;
    public int SelectionChanges;

    public Win32Window()
    {
        Window = new TestForm(form =>
        {
            form.Controls.Add(new TextBox { Name = "nameBox", Location = new Point(10, 10), Width = 200 });
            form.Controls.Add(new TextBox { Name = "typed", Location = new Point(10, 240), Width = 200 });
            form.Controls.Add(new TextBox { Name = "notes", Location = new Point(10, 40), Size = new Size(200, 60), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n", Enumerable.Range(1, 40).Select(i => "line " + i)) });
            form.Controls.Add(new CheckBox { Name = "agree", Location = new Point(10, 110), Text = "Agree", FlatStyle = FlatStyle.System });
            var combo = new ComboBox { Name = "colors", Location = new Point(10, 140), DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(new object[] { "red", "green", "blue" });
            combo.SelectedIndexChanged += (_, _) => SelectionChanges++;
            form.Controls.Add(combo);
            var list = new ListBox { Name = "sizes", Location = new Point(10, 170), Size = new Size(100, 60) };
            list.Items.AddRange(new object[] { "small", "medium", "large" });
            form.Controls.Add(list);
            var button = new Button { Name = "counter", Location = new Point(250, 10), Size = new Size(120, 40), Text = "Count" };
            button.Click += (_, _) => { Clicks++; ClickModifiers = Control.ModifierKeys; };
            form.Controls.Add(button);
            var hidden = new Button { Name = "hidden", Location = new Point(250, 60), Text = "Hidden" };
            form.Controls.Add(hidden);
            form.Shown += (_, _) => hidden.Hide();
        });
    }

    public void Dispose() => Window.Dispose();
}

public class Win32FinderTests : IClassFixture<Win32Window>
{
    private readonly Win32Finder finder = new();
    private readonly Win32Window fixture;
    private readonly TestForm window;
    private readonly int pid = Environment.ProcessId;

    public Win32FinderTests(Win32Window fixture)
    {
        this.fixture = fixture;
        window = fixture.Window;
    }

    private string Text(string control) => window.Invoke(() => window.Form.Controls[control]!.Text);

    private GetWindowsByCriteriaResult Find(Dictionary<string, string> options, params string[] attributes)
    {
        options.TryAdd("parentHandle", window.Invoke(() => (int)window.Form.Handle).ToString());
        return finder.GetWindowsByCriteria(pid, options, attributes.ToList());
    }

    [Fact]
    public void FindsTopLevelWindowByTitleAndChildrenByClassAutomationIdAndVisibility()
    {
        var top = finder.GetWindowsByCriteria(pid, new() { { "titleRe", "^Oblera test form$" } }, new() { "windowTitle" });
        Assert.Equal(200, top.StatusCode);
        Assert.Equal(window.Invoke(() => window.Form.Handle), Assert.Single(top.Results).Handle);

        var byAutomationId = Find(new() { { "autoIdRe", "^colors$" } }, "automationId");
        Assert.Equal(window.Handle("colors"), (int)Assert.Single(byAutomationId.Results).Handle);

        var buttons = Find(new() { { "classNameRe", "Button" }, { "controlType", "System.Windows.Forms.Button" } });
        Assert.Equal(2, buttons.Results.Count);
        var visible = Find(new() { { "classNameRe", "Button" }, { "controlType", "System.Windows.Forms.Button" }, { "visibleOnly", "true" } });
        Assert.Equal(window.Handle("counter"), (int)Assert.Single(visible.Results).Handle);

        var first = Find(new() { { "classNameRe", "Button" }, { "controlType", "System.Windows.Forms.Button" }, { "ctrlIndex", "0" } });
        var second = Find(new() { { "classNameRe", "Button" }, { "controlType", "System.Windows.Forms.Button" }, { "ctrlIndex", "1" } });
        Assert.NotEqual(Assert.Single(first.Results).Handle, Assert.Single(second.Results).Handle);
        Assert.Empty(Find(new() { { "classNameRe", "Button" }, { "controlType", "System.Windows.Forms.Button" }, { "ctrlIndex", "2" } }).Results);
        Assert.Single(Find(new() { { "classNameRe", "Edit" }, { "limit", "1" } }).Results);
        Assert.Equal(3, Find(new() { { "classNameRe", "Edit" } }).Results.Count);
    }

    [Fact]
    public void RejectsBadRequestsAndMissingWindowsOrProcesses()
    {
        var badValue = Find(new() { { "limit", "many" } });
        Assert.Equal(400, badValue.StatusCode);
        Assert.Contains("limit", Assert.Single(badValue.Errors).Message);
        Assert.Equal(400, Find(new() { { "classNameRe", "(" } }).StatusCode);
        Assert.Equal(400, Find(new(), "colour").StatusCode);
        Assert.Equal(404, finder.GetWindowsByCriteria(0x7FFFFFF0, new(), new()).StatusCode);
        Assert.Equal(404, finder.GetWindowText(0x7FFFFFF0).StatusCode);
        var badHandle = finder.GetHandlesAttributes(pid, new() { window.Handle("nameBox"), 0x7FFFFFF0 }, new() { "className" }, new());
        Assert.Equal(404, badHandle.StatusCode);
        Assert.Contains("2147483632", Assert.Single(badHandle.Errors).Message);
    }

    [Fact]
    public void ReadsEveryAttribute()
    {
        var handle = window.Handle("notes");
        var result = finder.GetHandlesAttributes(pid, new() { handle }, AttributeNames.GetValidAttributes(), new());
        Assert.Equal(200, result.StatusCode);
        var attributes = Assert.Single(result.Results).Attributes;
        Assert.Equal("notes", attributes["automationId"].AttributeValue);
        Assert.Equal("System.Windows.Forms.TextBox", attributes["controlType"].AttributeValue);
        Assert.Contains(".Edit.", (string)attributes["className"].AttributeValue);
        Assert.Equal(true, attributes["isVisible"].AttributeValue);
        Assert.Equal(true, attributes["isEnabled"].AttributeValue);
        Assert.Equal(true, attributes["isUnicode"].AttributeValue);
        Assert.Equal(false, attributes["isChecked"].AttributeValue);
        Assert.StartsWith("line 1\r\nline 2", (string)attributes["windowText"].AttributeValue);
        Assert.Equal(40, ((List<string>)attributes["texts"].AttributeValue).Count - 1);
        Assert.Equal("0", attributes["contextHelpId"].AttributeValue);
        Assert.NotEqual("0", attributes["style"].AttributeValue);
        Assert.NotNull(attributes["url"].Error);
        Assert.NotNull(attributes["uiaText"].Error);
        Assert.All(attributes.Where(a => a.Key is not ("url" or "uiaText")), a => Assert.Null(a.Value.Error));
        Assert.Single(Find(new() { { "isUnicode", "true" }, { "autoIdRe", "notes" } }).Results);
        Assert.Empty(Find(new() { { "isUnicode", "false" }, { "autoIdRe", "notes" } }).Results);
    }

    [Fact]
    public void ReadsAndWritesText()
    {
        var nameBox = window.Handle("nameBox");
        Assert.Equal(new[] { "Oblera test form" }, finder.GetWindowText(window.Invoke(() => (int)window.Form.Handle)).Results);
        Assert.Equal(new[] { "red", "green", "blue" }, finder.GetWindowText(window.Handle("colors")).Results.Skip(1));
        Assert.Equal(new[] { "small", "medium", "large" }, finder.GetWindowText(window.Handle("sizes")).Results.Skip(1));

        Assert.Equal(200, finder.SetEditText(nameBox, "John Smith").StatusCode);
        Assert.Equal("John Smith", Text("nameBox"));
        var writeBack = finder.WriteBack(nameBox, "Jane Doe", 3);
        Assert.Equal((200, "Jane Doe", 1), (writeBack.StatusCode, writeBack.Payload, writeBack.Retries));
        Assert.Equal("Jane Doe", Text("nameBox"));

        window.Invoke(() => { ((TextBox)window.Form.Controls["nameBox"]!).Clear(); return 0; });
        Assert.Equal(200, finder.CopyPaste(nameBox, "pasted text").StatusCode);
        Assert.Equal("pasted text", Text("nameBox"));
        Assert.Equal(200, finder.SendKeyStrokes(nameBox, " and keys").StatusCode);
        Thread.Sleep(300);
        Assert.Equal("pasted text and keys", Text("nameBox"));
    }

    [Fact]
    public void ChecksSelectsAndScrolls()
    {
        var agree = window.Handle("agree");
        Assert.Equal(200, finder.Check(agree, 1000).StatusCode);
        Assert.Equal(true, finder.GetHandlesAttributes(pid, new() { agree }, new() { "isChecked" }, new()).Results[0].Attributes["isChecked"].AttributeValue);
        finder.Uncheck(agree, 1000);
        Assert.Equal(false, finder.GetHandlesAttributes(pid, new() { agree }, new() { "isChecked" }, new()).Results[0].Attributes["isChecked"].AttributeValue);

        Assert.Equal(200, finder.Select(window.Handle("colors"), "blue").StatusCode);
        Assert.Equal((2, 1), window.Invoke(() => (((ComboBox)window.Form.Controls["colors"]!).SelectedIndex, fixture.SelectionChanges)));
        Assert.Equal(200, finder.Select(window.Handle("sizes"), "1").StatusCode);
        Assert.Equal(1, window.Invoke(() => ((ListBox)window.Form.Controls["sizes"]!).SelectedIndex));
        Assert.Equal(404, finder.Select(window.Handle("colors"), "purple").StatusCode);
        Assert.Equal(400, finder.Select(window.Handle("nameBox"), "1").StatusCode);

        var notes = window.Handle("notes");
        Assert.Equal(200, finder.Scroll(notes, "down", "line", 3).StatusCode);
        Assert.Equal(3, (int)User.SendMessage(new IntPtr(notes), 0x00CE /* EM_GETFIRSTVISIBLELINE */, 0, 0));
        Assert.Equal(400, finder.Scroll(notes, "sideways", "line", 1).StatusCode);
    }

    [Fact]
    public void ClicksWithPostedMessagesAndWithRealInput()
    {
        var counter = window.Handle("counter");
        Assert.Equal(200, finder.Click(counter, "left", 10, 10, false).StatusCode);
        Thread.Sleep(300);
        Assert.Equal(1, window.Invoke(() => fixture.Clicks));

        var input = finder.ClickInput(counter, new ClickInputArgs(x: 20, y: 15, Pressed: "shift", FastMove: true));
        Assert.True(input.StatusCode == 200, string.Join("; ", input.Errors));
        Thread.Sleep(500);
        Assert.Equal((2, Keys.Shift), window.Invoke(() => (fixture.Clicks, fixture.ClickModifiers)));
    }

    [Fact]
    public void TypesKeysIntoTheFocusedWindow()
    {
        Assert.Equal(200, finder.TypeKeys(window.Handle("typed"), "typed keys").StatusCode);
        Thread.Sleep(500);
        Assert.Equal("typed keys", Text("typed"));
    }
}
