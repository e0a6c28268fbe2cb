using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

public class SetupTests : Sandbox
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DALNOMEXQuickAccessPro", Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DALNOMEX", "QuickAccessPro");
    static void RunSetup(params string[] args) => Ui.Call(typeof(Setup), "Main", new object[] { args });
    static string Value(string key, string name) { using var k = Registry.CurrentUser.OpenSubKey(key); return k?.GetValue(name)?.ToString(); }
    /// <summary>Types into the window of another process, once it shows.</summary>
    static void Keys(string title, string keys) { Host("xdotool", $"search --sync --name \"{title}\" windowfocus --sync"); Host("xdotool", "key --delay 100 " + keys); }
    static bool Within(int seconds, Func<bool> condition) { for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100); return condition(); }
    /// <summary>Both .lnk options off (no COM under Mono), "Iniciar automaticamente" and "Abrir" as given.</summary>
    static Func<Action>[] Install(bool startup, bool open) => new[]
    {
        Ui.On("DALNOMEX Installer", f => { var boxes = Ui.All(f).OfType<CheckBox>().ToArray(); (boxes[0].Checked, boxes[1].Checked, boxes[2].Checked) = (false, false, startup); Ui.Click(f, "Instalar"); }),
        Ui.On("Instalação concluída", f => { Ui.Get<CheckBox>(f).Checked = open; Ui.Click(f, "Concluir"); }),
    };

    [Fact]
    public void Install_unpacks_the_checked_payload_writes_the_entries_and_an_update_over_it_keeps_working() => Isolated(() =>
    {
        Ui.Run(() => RunSetup(), Install(true, false));
        var exe = Path.Combine(Dir, "DALNOMEX.exe");
        Assert.All(new[] { exe, exe + ".config", Dir + "/libuser32.so", Dir + "/libkernel32.so" }, x => Assert.True(File.Exists(x), x));
        Assert.Equal(($"\"{Dir}/Desinstalar.exe\" --uninstall", Dir, $"\"{exe}\" --startup"), (Value(Uninstall, "UninstallString"), Value(Uninstall, "InstallLocation"), Value(Run, "DALNOMEXQuickAccessPro")));
        Ui.Run(() => RunSetup(), new[] { Ui.On("DALNOMEX Installer", f => Assert.True(Ui.All(f).OfType<CheckBox>().Last().Checked), f => Ui.All(f).Any(c => c.Text.StartsWith("Instalação anterior"))) }.Concat(Install(false, true)).ToArray());
        try { Assert.Equal((null, Dir, true), (Value(Run, "DALNOMEXQuickAccessPro"), Directory.GetDirectories(Path.GetDirectoryName(Dir)).Single(), Within(20, () => Host("pgrep", $"-f {exe}") != ""))); }
        finally { Host("pkill", $"-f {exe}"); }
    });

    [Fact]
    public void The_uninstaller_in_the_install_folder_removes_entries_and_folder_and_keeps_personal_data() => Isolated(() =>
    {
        static void Drive(string exe, string args, params (string title, string keys)[] answers)
        { using var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false }); foreach (var (title, keys) in answers) Keys(title, keys); p.WaitForExit(); }
        Drive(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), "", ("DALNOMEX Installer", "Tab space Tab space Tab space Tab Return"), ("conclu", "space Return"));
        Assert.NotNull(Value(Run, "DALNOMEXQuickAccessPro"));
        var data = new[] { "settings.json", "commands.json" }.Select(x => Path.Combine(Directory.CreateDirectory(DataDir).FullName, x)).ToArray();
        foreach (var x in data) File.WriteAllText(x, "{}");
        Drive(Path.Combine(Dir, "Desinstalar.exe"), "--uninstall", ("^DALNOMEX$", "Return"));
        Assert.Equal((null, null), (Value(Uninstall, "DisplayName"), Value(Run, "DALNOMEXQuickAccessPro")));
        Assert.True(Within(30, () => !Directory.Exists(Dir)), "the install folder is still there");
        Assert.All(data, x => Assert.True(File.Exists(x)));
    });

    [Fact]
    public void A_second_installer_and_a_running_tray_program_are_refused() => Isolated(() =>
    {
        using var held = new ManualResetEvent(false); using var done = new ManualResetEvent(false);
        var other = new Thread(() => { using var m = new Mutex(false, "ObleMex"); m.WaitOne(); held.Set(); done.WaitOne(); m.ReleaseMutex(); });
        other.Start(); held.WaitOne();
        Ui.Run(() => RunSetup(), Ui.On("Outro instalador está aberto.", f => Ui.Click(f, "OK")));
        done.Set(); other.Join();
        using (new Mutex(true, "DALNOMEXQuickAccessPro")) Ui.Run(() => RunSetup(), Ui.On("Feche o Quick Access pelo menu Sair antes de continuar.", f => Ui.Click(f, "OK")));
        Assert.False(Directory.Exists(Dir));
    });
}
