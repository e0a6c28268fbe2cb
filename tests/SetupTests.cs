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
        Ui.On("DALNOMEX Installer", f =>
        {
            Ui.Get<CheckBox>(f, "Criar atalho na área de trabalho").Checked = false; Ui.Get<CheckBox>(f, "Adicionar ao menu Iniciar").Checked = false;
            Ui.Get<CheckBox>(f, "Iniciar automaticamente com o Windows").Checked = startup; Ui.Click(f, "Instalar");
        }),
        Ui.On("Instalação concluída", f => { Ui.Get<CheckBox>(f, "Abrir DALNOMEX Quick Access Pro").Checked = open; Ui.Click(f, "Concluir"); }),
    };

    [Fact]
    public void Install_unpacks_the_checked_payload_writes_the_entries_and_an_update_over_it_keeps_working() => Isolated(() =>
    {
        Ui.Run(() => RunSetup(), Install(true, false));
        Assert.All(new[] { "DALNOMEX.exe", "DALNOMEX.exe.config", "libuser32.so", "libkernel32.so", "Desinstalar.exe" }, x => Assert.True(File.Exists(Path.Combine(Dir, x)), x));
        Assert.Equal(($"\"{Path.Combine(Dir, "Desinstalar.exe")}\" --uninstall", Dir), (Value(Uninstall, "UninstallString"), Value(Uninstall, "InstallLocation")));
        Assert.Equal($"\"{Path.Combine(Dir, "DALNOMEX.exe")}\" --startup", Value(Run, "DALNOMEXQuickAccessPro"));
        var exe = Path.Combine(Dir, "DALNOMEX.exe");
        Ui.Run(() => RunSetup(), new[] { Ui.On("DALNOMEX Installer", f =>
        {
            Assert.Contains(Ui.All(f), c => c.Text.StartsWith("Instalação anterior detectada"));
            Assert.True(Ui.Get<CheckBox>(f, "Iniciar automaticamente com o Windows").Checked);
        }) }.Concat(Install(false, true)).ToArray());
        try
        {
            Assert.Null(Value(Run, "DALNOMEXQuickAccessPro"));
            Assert.Equal(new[] { Dir }, Directory.GetDirectories(Path.GetDirectoryName(Dir)));
            Assert.True(Within(20, () => Host("pgrep", $"-f {exe}") != ""), "the tray program did not start");
        }
        finally { Host("pkill", $"-f {exe}"); }
    });

    [Fact]
    public void The_uninstaller_in_the_install_folder_removes_entries_and_folder_and_keeps_personal_data() => Isolated(() =>
    {
        static Process Start(string exe, string args = "") => Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false });
        using (var installer = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe")))
        {
            Keys("DALNOMEX Installer", "Tab space Tab space Tab space Tab Return");
            Keys("conclu", "space Return");
            installer.WaitForExit();
        }
        Assert.NotNull(Value(Run, "DALNOMEXQuickAccessPro"));
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "settings.json"), "{}"); File.WriteAllText(Path.Combine(DataDir, "commands.json"), "{}");
        using (var uninstaller = Start(Path.Combine(Dir, "Desinstalar.exe"), "--uninstall"))
        {
            Keys("^DALNOMEX$", "Return");
            uninstaller.WaitForExit();
        }
        Assert.Equal((null, null), (Value(Uninstall, "DisplayName"), Value(Run, "DALNOMEXQuickAccessPro")));
        Assert.True(Within(30, () => !Directory.Exists(Dir)), "the install folder is still there");
        Assert.True(File.Exists(Path.Combine(DataDir, "settings.json")) && File.Exists(Path.Combine(DataDir, "commands.json")));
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
