using System.Drawing.Imaging;
using System.Threading;
using Microsoft.Win32;

/// <summary>The tray program, joined as Program.Main joins it: the trial gate first, then Quick.</summary>
public abstract class TrayTest : Sandbox
{
    private protected Quick Quick;
    private protected Settings Data => Ui.Field<Settings>(Quick, "data");
    protected ContextMenuStrip Popup => Ui.Field<ContextMenuStrip>(Quick, "popup");
    protected bool MenuOpen => Popup is { IsDisposed: false, Visible: true };
    protected Form Manager => Ui.Field<Form>(Quick, "manager");
    protected static string SettingsFile => Path.Combine(DataDir, "settings.json");
    protected static readonly Func<Action> Gate = Ui.On("Minha licença", f => Ui.Click(f, "Continuar avaliação"));

    /// <summary>Passes the trial gate and runs Quick as Program.Main does with --startup.</summary>
    protected void Tray(params Func<Action>[] steps) => Ui.Run(() => { if (LicenseGate.Allow()) Application.Run(Quick = new Quick(true)); }, new[] { Gate }.Concat(steps).ToArray());
    protected Func<Action> Then(Action act) => Ui.When(() => Quick != null, act);
    protected Func<Action> Exit => Then(() => Item("Sair").PerformClick());
    protected ToolStripItem Item(string text) => Ui.Field<NotifyIcon>(Quick, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
    protected static Func<Action> Ok(string message) => Ui.On(message, f => Ui.Click(f, "OK"));
    protected static string Run() { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return k?.GetValue("DALNOMEXQuickAccessPro") as string; }
}

public class StartTests : TrayTest
{
    static void RunMain(params string[] args) => Ui.Call(typeof(Program), "Main", new object[] { args });

    [Fact]
    public void Start_passes_the_trial_gate_seeds_examples_and_opens_the_manager() => Isolated(() =>
    {
        Ui.Run(() => RunMain(),
            Ui.On("Minha licença", f => { Assert.Contains(Ui.All(f), c => c.Text == "Período experimental: 30 dias restantes"); Assert.Matches("^[0-9A-F]{64}$", Ui.Get<TextBox>(f).Text); Ui.Click(f, "Continuar avaliação"); }),
            Ok("Use Ctrl + botão direito"),
            Ui.On("Gerenciar atalhos", f => { Assert.Contains("Pasta pessoal  |  Pastas  |  dalnomex://home", Ui.Get<ListBox>(f).Items.Cast<string>()); Assert.Contains("Pesquisa Google", File.ReadAllText(SettingsFile)); Application.Exit(); }));
    });

    [Fact]
    public void A_second_copy_and_the_personal_edition_are_refused() => Isolated(() =>
    {
        var running = new Mutex(true, "DALNOMEXQuickAccessPro");
        Ui.Run(() => RunMain());
        running.ReleaseMutex(); running.Dispose();
        using (new Mutex(true, "DALNOMEXQuickAccess")) Ui.Run(() => RunMain(), Ok("Feche a edição pessoal"));
        Assert.False(Directory.Exists(DataDir));
    });

    [Fact]
    public void Startup_is_silent_and_opens_the_library_minimized_when_asked() => Isolated(() =>
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "commands.json"), "{\"Startup\":true,\"StartMinimized\":true}");
        // Minimizing is the window manager's work on X: Debian's openbox does it here.
        using var manager = System.Diagnostics.Process.Start("openbox", "--sm-disable");
        try { Ui.Run(() => RunMain("--startup"), Gate, Ui.When(() => Application.OpenForms.OfType<CommandLibrary>().Any(f => f.WindowState == FormWindowState.Minimized), () => { Assert.Single(Ui.Forms()); Assert.True(File.Exists(SettingsFile)); Application.Exit(); })); }
        finally { manager.Kill(); }
    });
}

public class ShortcutTests : TrayTest
{
    static void RightClick(string modifier) => Host("xdotool", $"mousemove 5 795 keydown {modifier} click 3 keyup {modifier}");

    [Fact]
    public void Ctrl_right_click_opens_the_menu_and_escape_a_click_outside_or_another_window_close_it() => Isolated(() =>
    {
        Form other = null;
        Tray(Then(() => RightClick("ctrl")), Ui.When(() => MenuOpen, () => Host("xdotool", "key Escape")),
            Ui.When(() => !MenuOpen, () => RightClick("ctrl")), Ui.When(() => MenuOpen, () => Host("xdotool", "mousemove 700 5 click 1")),
            Ui.When(() => !MenuOpen, () => { other = new Form(); other.Show(); RightClick("ctrl"); }),
            Ui.When(() => MenuOpen, () => Host("xdotool", $"windowfocus {other.Handle}")),
            Ui.When(() => !MenuOpen, () => other.Close()), Exit);
    });

    [Fact]
    public void Pause_stops_the_shortcut_and_only_the_chosen_modifier_opens_the_menu() => Isolated(() =>
    {
        Tray(Then(() => { Item("Pausar atalho global").PerformClick(); RightClick("ctrl"); }),
            Ui.After(1500, () => { Assert.False(MenuOpen); Item("Pausar atalho global").PerformClick(); Item("Gerenciar atalhos").PerformClick(); }),
            Ui.On("Gerenciar atalhos", f => { Ui.Get<ComboBox>(f).SelectedItem = "Alt"; RightClick("ctrl"); }),
            Ui.After(1500, () => { Assert.False(MenuOpen); RightClick("alt"); }),
            Ui.When(() => MenuOpen, () => Assert.Contains("\"Modifier\": \"Alt\"", File.ReadAllText(SettingsFile))), Exit);
    });
}

public class MenuTests : TrayTest
{
    static string Texts(ToolStripItemCollection items, int skip = 0) => string.Join(",", items.Cast<ToolStripItem>().Skip(skip).Select(i => i.Text));
    static ToolStripMenuItem Item(ToolStripItemCollection items, string text) => items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    [Fact]
    public void The_menu_puts_favourites_first_nests_categories_searches_and_offers_a_copied_address() => Isolated(() =>
    {
        Tray(Then(() =>
            {
                Data.Items.Clear();
                Data.Items.AddRange(new Shortcut[] { new("Fav", "/n/f", "", true), new("Mensal", "/n/m", "Trabalho / Relatórios"), new("Anual", @"nada\anual", "Trabalho/Relatórios"), new("Solto", "dalnomex://home", "") });
                Clipboard.SetText("texto\ncom linhas");
                Ui.Call(Quick, "ShowMenu");
                Assert.Equal("Fav,,Fav,Solto,Trabalho,,Biblioteca de Comandos,Adicionar atalho,Gerenciar atalhos", Texts(Popup.Items, 3));
                var reports = (ToolStripMenuItem)Item(Popup.Items, "Trabalho").DropDownItems[0];
                Assert.Equal(("Relatórios", "Mensal,Anual"), (reports.Text, Texts(reports.DropDownItems)));
                Assert.Equal("dalnomex://home → " + Home, Item(Popup.Items, "Solto").ToolTipText);
                var search = Popup.Items.OfType<ToolStripTextBox>().Single();
                search.Text = "nual";
                Assert.Equal("Anual", Texts(Item(Popup.Items, "Resultados").DropDownItems));
                Ui.Call(search, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            }),
            Ok("Endereco nao suportado"),
            Then(() => { Clipboard.SetText(Home); Ui.Call(Quick, "ShowMenu"); Item(Popup.Items, "Cadastrar endereco copiado").PerformClick(); }),
            Ui.On("Cadastrar atalho", f => { Assert.Equal(Path.GetFileName(Home), Ui.Get<TextBox>(f).Text); Ui.Click(f, "Salvar atalho"); }),
            Ui.On("Gerenciar atalhos", f => { Assert.Equal(Home, Data.Items.Last().Target); f.Close(); }),
            Then(() => Item(Popup.Items, "Cadastrar endereco copiado").PerformClick()), Ui.On("Cadastrar atalho", f => f.Close()), Exit);
    });
}

public class OpenTests : TrayTest
{
    void Open(string target) => Ui.Call(Quick, "Open", new Shortcut("Atalho", target, ""));

    [Fact]
    public void Open_refuses_what_it_cannot_open_asks_before_scripts_and_starts_them() => Isolated(() =>
    {
        string powershell = Fake("powershell.exe"), explorer = Fake("explorer.exe"), script = Path.Combine(Home, "tarefa.ps1");
        File.WriteAllText(script, "");
        Tray(Then(() => Open(@"pasta\relativa")), Ok("Endereco nao suportado"),
            Then(() => Open("/nao/existe")), Ok("Local nao encontrado"),
            Then(() => Open(script)), Ui.On("Abrir este atalho?", f => Ui.Click(f, "No")),
            Ui.After(500, () => { Assert.False(File.Exists(powershell)); Open(script); }), Ui.On("Abrir este atalho?", f => Ui.Click(f, "Yes")),
            Ui.When(() => File.Exists(powershell), () => { Assert.Equal("-NoProfile -File " + script, File.ReadAllText(powershell).Trim()); Open("shell:MyComputerFolder"); }),
            Ui.When(() => File.Exists(explorer), () => Assert.Equal("shell:MyComputerFolder", File.ReadAllText(explorer).Trim())), Exit);
    });
}

public class ManagerTests : TrayTest
{
    static TextBox[] Fields(Form f) => Ui.All(f).OfType<TextBox>().ToArray();
    ListBox List => Ui.Get<ListBox>(Manager);
    List<string> Names => Data.Items.Select(s => s.Name).ToList();

    [Fact]
    public void The_manager_adds_edits_opens_moves_and_deletes() => Isolated(() =>
    {
        Tray(Then(() => Item("Gerenciar atalhos").PerformClick()), Ui.On("Gerenciar atalhos", f => Ui.Click(f, "Adicionar")),
            Ui.On("Cadastrar atalho", f => { Fields(f)[0].Text = "Nova"; Fields(f)[1].Text = "/nada/nova"; Ui.Click(f, "Salvar atalho"); }),
            Then(() => { Assert.Equal("Nova", Names.Last()); Assert.StartsWith("Nova", List.Items.Cast<string>().Last()); List.SelectedIndex = List.Items.Count - 1; Ui.Call(List, "OnDoubleClick", EventArgs.Empty); }),
            Ui.On("Cadastrar atalho", f => { Fields(f)[0].Text = "Editada"; Ui.Click(f, "Salvar atalho"); }),
            Then(() => { Assert.Equal("Editada", Names.Last()); List.SelectedIndex = List.Items.Count - 1; Ui.Click(Manager, "Subir"); Assert.Equal(("Editada", Names.Count - 2), (Names[Names.Count - 2], List.SelectedIndex)); Ui.Click(Manager, "Abrir"); }),
            Ok("Local nao encontrado"),
            Then(() => Ui.Click(Manager, "Excluir atalho")), Ui.On("Remover somente o atalho?", f => Ui.Click(f, "Yes")),
            Then(() => { Assert.DoesNotContain("Editada", File.ReadAllText(SettingsFile) + List.Items.Cast<string>().Last()); }), Exit);
    });

    [Fact]
    public void Export_import_and_examples_skip_blanks_repeats_and_equivalents() => Isolated(() =>
    {
        string exported = Path.Combine(Home, "atalhos.json"), other = Path.Combine(Home, "outros.json");
        const string extra = "{\"Name\":\"Extra\",\"Target\":\"/tmp\",\"Category\":\"Web\"}";
        File.WriteAllText(other, $"{{\"Items\":[null,{{\"Name\":\"\",\"Target\":\"/x\"}},{{\"Name\":\"Sem alvo\",\"Target\":\" \"}},{extra},{extra}]}}");
        int count = 0;
        Tray(Then(() => Item("Gerenciar atalhos").PerformClick()), Ui.On("Gerenciar atalhos", f => { count = Data.Items.Count; Ui.Click(f, "Exportar"); }), Ui.FileDialog(exported),
            Then(() => { Assert.Contains("Pasta pessoal", File.ReadAllText(exported)); Ui.Click(Manager, "Importar"); }), Ui.FileDialog(exported),
            Then(() => { Assert.Equal(count, Data.Items.Count); Ui.Click(Manager, "Importar"); }), Ui.FileDialog(other),
            Then(() => { Assert.Equal((count + 1, "Extra  |  Web  |  /tmp"), (Data.Items.Count, List.Items.Cast<string>().Last())); Data.Items.RemoveAt(2); Ui.Click(Manager, "Exemplos"); }),
            Ok("Exemplos disponíveis adicionados"), Then(() => { Assert.Equal(count + 1, Data.Items.Count); Ui.Click(Manager, "Exemplos"); }),
            Ok("Exemplos disponíveis adicionados"), Then(() => Assert.Equal(count + 1, Data.Items.Count)), Exit);
    });
}

public class DialogTests : TrayTest
{
    [Fact]
    public void The_dialog_refuses_blanks_follows_the_confirmation_default_picks_universal_places_and_keeps_a_custom_icon() => Isolated(() =>
    {
        var png = Path.Combine(Home, "icone.png");
        using (var b = new Bitmap(64, 48)) b.Save(png, ImageFormat.Png);
        TextBox name = null, target = null; CheckBox confirm = null;
        Tray(Then(() => Item("Cadastrar atalho").PerformClick()), Ui.On("Cadastrar atalho", f => Ui.Click(f, "Salvar atalho")), Ok("Preencha nome e endereco"),
            Ui.On("Cadastrar atalho", f =>
            {
                var boxes = Ui.All(f).OfType<TextBox>().ToList(); (name, target, confirm) = (boxes[0], boxes[1], Ui.Get<CheckBox>(f, "Perguntar antes de abrir"));
                target.Text = "/tmp/app.exe"; Assert.True(confirm.Checked);
                target.Text = "https://x.org"; Assert.False(confirm.Checked);
                Ui.Click(confirm); target.Text = "/tmp/app.exe"; target.Text = "https://x.org"; Assert.True(confirm.Checked);
                Ui.Click(f, "Destino universal");
            }),
            Ui.On("Destino universal", f => { var list = Ui.Get<ListBox>(f); list.SelectedIndex = list.Items.IndexOf("Pasta pessoal"); Ui.Click(f, "Selecionar"); }),
            Ui.On("Cadastrar atalho", f => { Assert.Equal(("dalnomex://home", "Pasta pessoal"), (target.Text, name.Text)); Ui.Click(f, "Escolher icone"); }), Ui.FileDialog(png),
            Ui.On("Cadastrar atalho", f => { Assert.Equal(24, Ui.Get<PictureBox>(f).Image.Width); Ui.Click(f, "Salvar atalho"); }),
            Then(() =>
            {
                var s = Data.Items.Last();
                Assert.Equal(("Pasta pessoal", "dalnomex://home", "custom", true), (s.Name, s.Target, s.IconMode, s.ConfirmBeforeOpen.Value));
                using var icon = Image.FromStream(new MemoryStream(Convert.FromBase64String(s.CustomIcon)));
                Assert.Equal((new Size(32, 32), "iVBOR"), (icon.Size, s.CustomIcon.Substring(0, 5)));
                Manager.Close();
            }), Exit);
    });
}

public class IconTests : TrayTest
{
    [Fact]
    public void Icons_follow_the_kind_of_target_and_original_and_custom_icons_are_cached() => Isolated(() =>
    {
        Tray(Then(() =>
        {
            Image icon(string target, string mode = "auto", string custom = null) => (Image)Ui.Call(Quick, "ShortcutIcon", new Shortcut("x", target, "", false, null, mode, custom));
            Image glyph(string kind) => (Image)Ui.Call(Quick, "Glyph", kind);
            foreach (var (target, kind) in new[] { ("https://x.org", "web"), ("mailto:a@b.c", "web"), ("ms-settings:display", "settings"), ("/", "drive"), (Home, "folder"), ("pasta", "folder"),
                         ("pwsh.exe", "terminal"), ("a.pdf", "pdf"), ("a.csv", "sheet"), ("a.docx", "word"), ("a.7z", "zip"), ("a.jpeg", "image"),
                         ("a.msi", "app"), ("a.py", "code"), ("a.txt", "file"), ("dalnomex://home", "folder") })
                Assert.Same(glyph(kind), icon(target));
            using var stream = new MemoryStream();
            using (var b = new Bitmap(32, 32)) b.Save(stream, ImageFormat.Png);
            string png = Convert.ToBase64String(stream.ToArray()), exe = Application.ExecutablePath;
            var (custom, original) = (icon("a.txt", "custom", png), icon(exe, "original"));
            Assert.Equal((24, false), (custom.Width, original == glyph("app")));
            Assert.True(custom == icon("a.txt", "custom", png) && original == icon(exe, "original") && icon("a.txt", "custom", "não é base64") == glyph("file"));
        }), Exit);
    });
}

public class SettingsFileTests : TrayTest
{
    [Fact]
    public void Settings_are_written_through_tmp_keep_a_bak_and_one_backup_a_day() => Isolated(() =>
    {
        string daily = Path.Combine(DataDir, "Backups", DateTime.Now.ToString("yyyy-MM-dd") + ".json");
        Tray(Then(() =>
        {
            var first = File.ReadAllText(SettingsFile);
            Assert.False(File.Exists(daily));
            Item("Pausar atalho global").PerformClick();
            Assert.Equal((first, first), (File.ReadAllText(SettingsFile + ".bak"), File.ReadAllText(daily)));
            Item("Pausar atalho global").PerformClick();
            Assert.Equal((first, true, false), (File.ReadAllText(daily), File.ReadAllText(SettingsFile + ".bak").Contains("\"Paused\": true"), File.Exists(SettingsFile + ".tmp")));
        }), Exit);
    });

}

public class TrayMenuTests : TrayTest
{
    [Fact]
    public void Every_tray_menu_item_does_its_work_and_sair_unhooks_and_ends() => Isolated(() =>
    {
        var exported = Path.Combine(Home, "export.json");
        Tray(Then(() =>
            {
                Item("Iniciar com Windows").PerformClick(); var run = Run();
                Item("Iniciar com Windows").PerformClick();
                Assert.Equal(($"\"{Application.ExecutablePath}\" --startup", null), (run, Run()));
                Item("Sobre").PerformClick();
            }), Ok("DALNOMEX Quick Access Pro V1.6.0"),
            Then(() => Item("Exportar atalhos").PerformClick()), Ui.FileDialog(exported),
            Then(() => { Assert.Contains("Pasta pessoal", File.ReadAllText(exported)); Item("Importar atalhos").PerformClick(); }),
            Ui.On("Use o botao Importar", f => { Assert.True(Manager.Visible); Ui.Click(f, "OK"); }),
            Then(() => { Manager.Close(); Item("Abrir atalhos").PerformClick(); Assert.True(MenuOpen); Item("Biblioteca de Comandos").PerformClick(); }),
            Ui.On("Biblioteca de Comandos", f => { Assert.False(MenuOpen); f.Close(); Item("Minha licença").PerformClick(); }), Gate,
            Then(() => Ui.Call(Ui.Field<NotifyIcon>(Quick, "tray"), "OnDoubleClick", EventArgs.Empty)), Ui.On("Gerenciar atalhos", f => { f.Close(); Item("Cadastrar atalho").PerformClick(); }),
            Ui.On("Cadastrar atalho", f => f.Close()), Ui.On("Gerenciar atalhos", f => f.Close()), Exit);
        Assert.Equal((false, 0), (Ui.Field<NotifyIcon>(Quick, "tray").Visible, Ui.Forms().Count()));
    });
}

public class LicenceTests : TrayTest
{
    /// <summary>The trial records that a clock set back a day leave: the trial then counts as ended.</summary>
    static void SetClockBack() { var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); File.WriteAllText(Path.Combine(DataDir, "trial.json"), $"{{\"Start\":{now},\"Last\":{now + 86400}}}"); }
    TextBox token;
    Func<Action> Activate(string text) => Ui.On("Minha licença", f => { token.Text = text; Ui.Click(f, "Ativar licença"); });

    [Fact]
    public void My_licence_shows_the_trial_copies_the_code_and_refuses_every_licence() => Isolated(() =>
    {
        Tray(Then(() => Item("Minha licença").PerformClick()),
            Ui.On("Minha licença", f => { Ui.Click(f, "Copiar código"); Assert.Equal((30, Ui.Get<TextBox>(f).Text), (Ui.Get<ProgressBar>(f).Value, Clipboard.GetText())); token = Ui.All(f).OfType<TextBox>().Last(); }),
            Activate(""), Ok("Formato incompleto"), Activate("semponto"), Ok("Formato incompleto"),
            Activate("@@@.@@@"), Ok("Código incompleto ou caracteres inválidos."),
            Activate("e30=." + Convert.ToBase64String(new byte[512])), Ok("Assinatura inválida"),
            Ui.On("Minha licença", f => { Assert.False(File.Exists(Path.Combine(DataDir, "license.txt"))); Ui.Click(f, "Continuar avaliação"); }), Exit);
    });

    [Fact]
    public void The_recheck_closes_the_program_once_the_trial_has_ended() => Isolated(() =>
    {
        Tray(Then(() => { SetClockBack(); Ui.Call(Ui.Field<System.Windows.Forms.Timer>(Quick, "licenseWatch"), "OnTick", EventArgs.Empty); }), Ok("Período experimental encerrado. Abra o aplicativo para ativar."));
    });
}
