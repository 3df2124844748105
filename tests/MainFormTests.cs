/*
 * xUnit tests that drive a MainForm window through reflection on its private fields and methods.
 * Environment variables point the two servers at loopback addresses and the settings root at a
 * temporary folder. Each test gets a new form and wiped folders, then checks label text, saved
 * files and which drive-letter files sit in the stub folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrisaVo;
using Xunit;

public class MainFormTests : IDisposable
{
    /// <summary>
    /// Used both as XDG_CONFIG_HOME and as the root that Saved resolves into, so saved login, log
    /// and report files stay inside the temp folder.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "brisavo-tests");
    /// <summary>
    /// Tests treat each file name in this folder as one mapped drive letter, which is what Mapped
    /// reads back.
    /// </summary>
    static readonly string Use = Path.Combine(Environment.GetEnvironmentVariable("BRISAVO_STUBS") ?? "/tmp/brisavo-stubs", "use");
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    static MainFormTests()
    {
        // До первого обращения к MainForm: только стендовые серверы на loopback и свой %appdata%
        Environment.SetEnvironmentVariable("BRISAVO_SERVER1", "127.0.0.1");
        Environment.SetEnvironmentVariable("BRISAVO_SERVER2", "127.0.0.2");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own form. This initializer runs
    /// before the constructor body, so the form exists before Home is wiped.
    /// </summary>
    readonly MainForm form = new MainForm();

    public MainFormTests()
    {
        // Deleting Home drops any user.cfg, log or report left by an earlier test. Use is
        // recreated and emptied separately so no drive appears mapped at the start.
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Use);
        foreach (string f in Directory.GetFiles(Use)) File.Delete(f);
    }

    public void Dispose() { form.Dispose(); }

    /// <summary>
    /// Any includes Static, so passing null as the target reaches static helpers such as Arg and
    /// RecentLog. Exceptions thrown inside arrive wrapped by Invoke.
    /// </summary>
    static object Call(object o, string name, params object[] a) { return typeof(MainForm).GetMethod(name, Any).Invoke(o, a); }
    T Get<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(form); }
    string Status { get { return Get<Label>("lblStatus").Text; } }
    static string[] Mapped() { return Directory.GetFiles(Use).Select(Path.GetFileName).OrderBy(x => x).ToArray(); }
    static string Saved(string name) { return Path.Combine(Home, "BrisaVo", name); }

    /// <summary>
    /// Polls every 20 ms for up to 30 seconds. DoEvents pumps the message loop so the form can
    /// finish background checks and update its controls. A timeout fails the test.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (DateTime end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(20))
        {
            Assert.True(DateTime.Now < end, "не дождались");
            Application.DoEvents();
        }
    }

    void Connect(string user, string pass)
    {
        Get<TextBox>("txtUser").Text = user;
        Get<TextBox>("txtPass").Text = pass;
        // Calls the work method directly instead of clicking, and asserts follow at once, so each
        // result is read right after this call returns.
        Call(form, "ConnectWork");
    }

    [Fact]
    public void Start_FillsSavedLoginAndChecksConnection()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Saved("user.cfg")));
        File.WriteAllText(Saved("user.cfg"), "petrova\r\n");
        form.Show();
        // Both conditions are needed: the status text can change before the connect button is
        // enabled again.
        Until(() => Status.StartsWith("Связь с сервером есть") && Get<Button>("btnConnect").Enabled);
        Assert.Equal("petrova", Get<TextBox>("txtUser").Text);
        Assert.Equal("Вы авторизованы как: petrova", Get<Label>("lblWho").Text);
    }

    [Fact]
    public void Connect_MapsOnlyTheSharesTheLoginMayOpen()
    {
        Connect("petrova", "Vesna-2026");
        Assert.Equal(new[] { "G", "H" }, Mapped());
        Assert.Contains("E:  нет доступа — пропущен", Get<Label>("lblResult").Text);
        Assert.Contains("N:  нет доступа — пропущен", Get<Label>("lblResult").Text);
        Assert.StartsWith("Готово! Подключено дисков: 2.", Status);
        Assert.Equal("petrova", File.ReadAllText(Saved("user.cfg")));
        Assert.Equal("Вы авторизованы как: petrova", Get<Label>("lblWho").Text);
    }

    [Fact]
    public void Connect_RefusesWrongOrMissingPassword()
    {
        Connect("petrova", "Osen-2026");
        Assert.Equal("Неверный логин или пароль.", Status);
        // An empty password is refused too, and after both failures nothing is mapped and no login
        // is saved.
        Connect("petrova", "");
        Assert.Equal("Введите логин и пароль.", Status);
        Assert.Empty(Mapped());
        Assert.False(File.Exists(Saved("user.cfg")));
    }

    [Fact]
    public void Connect_LoginWithNoShares_SaysSo()
    {
        Connect("sidorov", "Leto-2026");
        Assert.Empty(Mapped());
        Assert.StartsWith("Логин верный, но доступных дисков нет", Status);
    }

    [Fact]
    public void Refresh_WithoutLogin_AsksToSignIn()
    {
        Call(form, "RefreshWork");
        Assert.StartsWith("Сначала выполните вход", Status);
    }

    [Fact]
    public void Refresh_MapsAgainWithStoredCredentials()
    {
        Connect("petrova", "Vesna-2026");
        Call(form, "DisconnectWork");
        // No credentials are typed again, so the remap uses what the form kept from the Connect
        // call.
        Call(form, "RefreshWork");
        Assert.Equal(new[] { "G", "H" }, Mapped());
        Assert.Equal("Обновлено! Сейчас доступно дисков: 2.", Status);
    }

    [Fact]
    public void Disconnect_RemovesTheDrives()
    {
        Connect("ivanov", "Zima-2026");
        Assert.Equal(new[] { "E", "G", "H", "N" }, Mapped());
        Call(form, "DisconnectWork");
        Assert.Empty(Mapped());
        Assert.Equal("", Get<Label>("lblResult").Text);
        Assert.Equal("Диски отключены.", Status);
    }

    [Fact]
    public void Check_ShowsVpnOnlyWithoutConnection()
    {
        FieldInfo s1 = typeof(MainForm).GetField("Server1", Any), s2 = typeof(MainForm).GetField("Server2", Any);
        // These are static fields, so the unreachable address is restored in finally. Otherwise
        // every later test in the process would lose its connection.
        s1.SetValue(null, "127.0.0.3"); s2.SetValue(null, "127.0.0.3");
        try
        {
            form.Show();
            Until(() => Status.StartsWith("Нет связи") && Get<Button>("btnConnect").Enabled);
            Assert.True(Get<Button>("btnVpn").Visible);
        }
        finally { s1.SetValue(null, "127.0.0.1"); s2.SetValue(null, "127.0.0.2"); }
        // After the restore, a manual check must reach the server again and hide the VPN button.
        Get<Button>("btnCheck").PerformClick();
        Until(() => Status.StartsWith("Связь с сервером есть") && Get<Button>("btnConnect").Enabled);
        Assert.False(Get<Button>("btnVpn").Visible);
    }

    [Fact]
    public void Diag_WritesReportWithoutPassword()
    {
        Connect("petrova", "Vesna-2026");
        // Invoked as an event handler with a null sender, the way a click would call it.
        Call(form, "OnDiag", null, EventArgs.Empty);
        Until(() => Get<Button>("btnConnect").Enabled);
        string rep = File.ReadAllText(Saved("диагностика.txt"));
        Assert.Contains("Пользователь (логин): petrova", rep);
        Assert.Contains("Сервер 127.0.0.1 / 127.0.0.2 доступен: да", rep);
        Assert.Contains("STATUS Готово! Подключено дисков: 2.", rep);
        Assert.DoesNotContain("Vesna-2026", rep);
    }

    [Fact]
    public void ShowPassword_TogglesMasking()
    {
        Get<CheckBox>("chkShowPass").Checked = true;
        Assert.False(Get<TextBox>("txtPass").UseSystemPasswordChar);
        Get<CheckBox>("chkShowPass").Checked = false;
        Assert.True(Get<TextBox>("txtPass").UseSystemPasswordChar);
    }

    [Theory]
    [InlineData("a\"b", "\"a\\\"b\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("a\\b\\\\", "\"a\\b\\\\\\\\\"")]
    [InlineData("", "\"\"")]
    public void Arg_QuotesForTheCommandLine(string value, string quoted)
    {
        Assert.Equal(quoted, Call(null, "Arg", value));
    }

    [Fact]
    public void RecentLog_GivesTheLastLines()
    {
        Assert.Equal("(журнал пуст)", Call(null, "RecentLog", 25));
        File.WriteAllLines(Saved("log.txt"), Enumerable.Range(1, 40).Select(i => "строка " + i));
        string[] got = ((string)Call(null, "RecentLog", 25)).Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal(Enumerable.Range(16, 25).Select(i => "строка " + i), got);
    }
}
