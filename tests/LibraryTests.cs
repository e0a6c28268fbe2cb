using System.Diagnostics;
using Microsoft.Win32;

/// <summary>The Command Library, opened from the tray menu as a user opens it.</summary>
public abstract class LibraryTest : TrayTest
{
    private protected CommandLibrary Lib;
    private protected LibraryData LibData => Ui.Field<LibraryData>(Lib, "data");
    protected ListBox List => Ui.Field<ListBox>(Lib, "list");
    protected IEnumerable<string> Rows => List.Items.Cast<string>();
    protected Button PreferencesButton => Ui.All(Lib).OfType<Button>().First(b => b.AccessibleName == "Preferências");
    protected static string Commands => Path.Combine(DataDir, "commands.json");

    protected void Library(params Func<Action>[] steps) =>
        Tray(new[] { Then(() => Item("Biblioteca de Comandos").PerformClick()), Ui.On("Biblioteca de Comandos", f => Lib = (CommandLibrary)f) }.Concat(steps).Append(Exit).ToArray());
    protected static void Write(string json) { Directory.CreateDirectory(DataDir); File.WriteAllText(Commands, json); }
    protected static string Entry(string name, string content, string category = "PowerShell", string description = "", bool favorite = false, int count = 0, string last = null) =>
        $"{{\"Name\":\"{name}\",\"Content\":\"{content}\",\"Category\":\"{category}\",\"Description\":\"{description}\",\"Favorite\":{(favorite ? "true" : "false")},\"Count\":{count},\"Last\":{(last == null ? "null" : "\"" + last + "\"")}}}";
    protected static void Press(Control c, Keys key) => Ui.Call(c, "OnKeyDown", new KeyEventArgs(key));
    /// <summary>A left click released at x in the given row, as the mouse gives it.</summary>
    protected void Release(int x, int row) => Ui.Call(List, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, row * List.ItemHeight + 20, 0));
}

public class BrowseTests : LibraryTest
{
    [Fact]
    public void Search_filters_and_chips_choose_the_rows_and_the_preview_follows() => Isolated(() =>
    {
        Write("{\"Items\":[" + Entry("Listar", "Get-ChildItem", description: "Lista arquivos", favorite: true, count: 1, last: "2026-01-02T00:00:00") + "," +
              Entry("Versão", "ver", "CMD", count: 5, last: "2026-03-01T00:00:00") + "," + Entry("Rede", "ipconfig", "CMD", "Mostra a rede") + "]}");
        Library(Then(() =>
        {
            var search = Ui.Field<TextBox>(Lib, "search"); var filter = Ui.Field<ComboBox>(Lib, "filter");
            Assert.Equal(new[] { "Todos", "Favoritos", "Recentes", "Mais utilizados", "CMD", "PowerShell" }, filter.Items.Cast<string>());
            Assert.Equal(filter.Items.Cast<string>(), Ui.Field<FlowLayoutPanel>(Lib, "chips").Controls.Cast<Control>().Select(c => c.Text));
            Assert.Equal(("3 comandos cadastrados", "Duplo clique para copiar"), (Ui.Field<Label>(Lib, "count").Text, Ui.Field<Label>(Lib, "status").Text));
            foreach (var (text, rows) in new[] { ("REDE", "Rede"), ("childitem", "Listar"), ("cmd", "Versão Rede"), ("arquivos", "Listar") })
            {
                search.Text = text;
                Assert.Equal(rows, string.Join(" ", Rows));
            }
            search.Text = "";
            foreach (var (choice, rows) in new[] { ("Favoritos", "Listar"), ("Recentes", "Versão Listar"), ("Mais utilizados", "Versão Listar Rede") })
            {
                filter.SelectedItem = choice;
                Assert.Equal(rows, string.Join(" ", Rows));
            }
            Ui.Click(Ui.Field<FlowLayoutPanel>(Lib, "chips").Controls.Cast<Control>().Single(c => c.Text == "CMD"));
            Assert.Equal(("CMD", "Versão Rede", "ver"), (filter.Text, string.Join(" ", Rows), Ui.Field<TextBox>(Lib, "preview").Text));
        }));
    });
}

public class CopyTests : LibraryTest
{
    [Fact]
    public void Copy_fills_the_variables_records_the_use_and_hides_when_asked() => Isolated(() =>
    {
        Write("{\"StayOpen\":false,\"Items\":[" + Entry("Ping", "ping {{host}} -n {{n}} {{host}}") + "]}");
        Library(Then(() => Ui.Click(Lib, "Copiar comando")),
            Ui.On("Preencher variáveis", f =>
            {
                var boxes = Ui.All(f).OfType<TextBox>().ToList();
                Assert.Equal(new[] { "host", "n" }, Ui.All(f).OfType<Label>().Select(l => l.Text));
                boxes[0].Text = "srv"; boxes[1].Text = "4";
                Assert.Equal("ping srv -n 4 srv", boxes[2].Text);
                Ui.Click(f, "Copiar resultado");
            }),
            Then(() =>
            {
                Assert.Equal("ping srv -n 4 srv", Clipboard.GetText());
                Assert.Equal((1, true), (LibData.Items[0].Count, LibData.Items[0].Last != null));
                Assert.Equal((false, "✓ Comando copiado"), (Lib.Visible, Ui.Field<Label>(Lib, "status").Text));
                Assert.Contains("\"Count\": 1", File.ReadAllText(Commands));
            }));
    });

    [Fact]
    public void Enter_and_the_copy_icon_copy_and_a_cancelled_variable_dialog_copies_nothing() => Isolated(() =>
    {
        Write("{\"Items\":[" + Entry("Eco", "echo oi") + "," + Entry("Var", "{{x}}") + "]}");
        Library(Then(() =>
            {
                Clipboard.SetText("antes"); Press(List, Keys.Enter);
                Assert.Equal("echo oi", Clipboard.GetText());
                Clipboard.SetText("antes"); Release(List.ClientSize.Width - 10, 1);
            }),
            Ui.On("Preencher variáveis", f => f.Close()),
            Then(() => Assert.Equal(("antes", 1, 0), (Clipboard.GetText(), LibData.Items[0].Count, LibData.Items[1].Count))));
    });

    [Fact]
    public void Copy_gives_the_focus_back_to_the_window_that_had_it() => Isolated(() =>
    {
        Write("{\"ReturnFocus\":true,\"Items\":[" + Entry("Eco", "echo oi") + "]}");
        using var clock = Process.Start("xclock", "-title relogio");
        try
        {
            Library(Ui.When(() => Host("xdotool", "search --name relogio") != "", () => Host("xdotool", "search --name relogio windowfocus")),
                Ui.After(600, () => Host("xdotool", $"windowfocus {Lib.Handle}")),
                Ui.After(600, () => { Ui.Click(Lib, "Copiar comando"); Assert.Equal("relogio", Host("xdotool", "getwindowfocus getwindowname")); }));
        }
        finally { clock.Kill(); }
    });
}

public class EditTests : LibraryTest
{
    static void Fill(Form f, string name, string content) { var boxes = Ui.All(f).OfType<TextBox>().ToList(); boxes[0].Text = name; boxes[3].Text = content; }
    string Names => string.Join(",", LibData.Items.Select(i => i.Name));

    [Fact]
    public void New_edit_duplicate_move_star_and_delete_change_the_commands() => Isolated(() =>
    {
        Library(Then(() => Ui.Click(Lib, "+ Novo")), Ui.On("Novo comando", f => Ui.Click(f, "Salvar comando")), Ok("Preencha nome e conteúdo"),
            Ui.On("Novo comando", f => { Fill(f, "Eco", "ver"); Ui.Click(f, "Salvar comando"); }), Ui.On("Conteúdo duplicado", f => Ui.Click(f, "No")),
            Then(() => { Assert.Equal("Listar arquivos,Pasta atual,Versão do Windows", Names); Ui.Click(Lib, "+ Novo"); }),
            Ui.On("Novo comando", f => { Fill(f, "Eco", "echo oi"); Ui.Click(f, "Salvar comando"); }),
            Then(() => { Assert.Equal("Eco", Rows.ElementAt(List.SelectedIndex)); Ui.Click(Lib, "Duplicar"); }),
            Ui.On("Novo comando", f => { Assert.Equal("Eco - Cópia", Ui.All(f).OfType<TextBox>().First().Text); Ui.Click(f, "Salvar comando"); }), Ui.On("Conteúdo duplicado", f => Ui.Click(f, "Yes")),
            Then(() =>
            {
                Assert.Equal("Listar arquivos,Pasta atual,Versão do Windows,Eco,Eco - Cópia", Names);
                Ui.Call(Lib, "Move", -1);
                Assert.Equal(("Listar arquivos,Pasta atual,Versão do Windows,Eco - Cópia,Eco", "Eco - Cópia"), (Names, Rows.ElementAt(List.SelectedIndex)));
                Release(List.ClientSize.Width - 50, 0);
                Assert.Equal((false, 0), (LibData.Items[0].Favorite, List.SelectedIndex));
                Ui.Click(Lib, "Editar");
            }),
            Ui.On("Editar comando", f => { Fill(f, "Eco 2", "echo dois"); Ui.Click(f, "Salvar comando"); }),
            Then(() => { Assert.Equal("Eco 2", LibData.Items[0].Name); List.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Excluir").PerformClick(); }),
            Ui.On("Excluir este comando?", f => Ui.Click(f, "Yes")),
            Then(() => { Assert.Equal("Pasta atual,Versão do Windows,Eco - Cópia,Eco", Names); Assert.DoesNotContain("Eco 2", File.ReadAllText(Commands)); }));
    });
}

public class LibraryFileTests : LibraryTest
{
    [Fact]
    public void The_library_starts_with_samples_and_saves_through_tmp_with_a_bak_and_a_dated_backup() => Isolated(() =>
    {
        string daily = Commands + "." + DateTime.Now.ToString("yyyy-MM-dd") + ".bak";
        Library(Then(() =>
        {
            Assert.Equal("Listar arquivos,Pasta atual,Versão do Windows", string.Join(",", Rows));
            Assert.False(File.Exists(Commands));
            Ui.Call(Lib, "Move", 1);
            var first = File.ReadAllText(Commands);
            Assert.False(File.Exists(Commands + ".bak"));
            Ui.Call(Lib, "Move", 1);
            Assert.Equal((first, first), (File.ReadAllText(Commands + ".bak"), File.ReadAllText(daily)));
            Ui.Call(Lib, "Move", -1);
            Assert.Equal((first, false), (File.ReadAllText(daily), File.Exists(Commands + ".tmp")));
        }));
    });

    [Fact]
    public void An_unreadable_library_stays_untouched_and_read_only() => Isolated(() =>
    {
        Write("{ quebrado");
        Tray(Then(() => Item("Biblioteca de Comandos").PerformClick()), Ok("Biblioteca não carregada; arquivo preservado."),
            Ui.On("Biblioteca de Comandos", f => { Assert.Empty(Ui.Field<ListBox>(f, "list").Items); Ui.Click(f, "+ Novo"); Ui.Call(f, "Import"); f.Close(); }),
            Then(() => { Assert.Equal("{ quebrado", File.ReadAllText(Commands)); Assert.Empty(Ui.Forms()); }), Exit);
    });

    [Fact]
    public void Export_writes_all_the_data_and_import_takes_only_new_items() => Isolated(() =>
    {
        string exported = Path.Combine(Home, "comandos.json"), other = Path.Combine(Home, "outros.json");
        File.WriteAllText(other, "{\"Theme\":\"Escuro\",\"Items\":[null," + Entry("", "x") + "," + Entry("Vazio", " ") + "," + Entry("Pasta atual", "Get-Location") + "," + Entry("Novo", "echo") + "," + Entry("Novo", "echo") + "]}");
        Library(Then(() => Ui.Call(Lib, "Export")), Ui.FileDialog(exported),
            Then(() => { Assert.Contains("\"FontSize\":9", File.ReadAllText(exported)); Assert.Contains("Listar arquivos", File.ReadAllText(exported)); Ui.Call(Lib, "Import"); }), Ui.FileDialog(other),
            Then(() => Assert.Equal(("Listar arquivos,Pasta atual,Versão do Windows,Novo", "Claro"), (string.Join(",", Rows), LibData.Theme))));
    });
}

public class WindowTests : LibraryTest
{
    Control PreviewBlock => Ui.Field<Label>(Lib, "previewLabel").Parent;

    [Fact]
    public void Bounds_pin_and_compact_mode_are_remembered() => Isolated(() =>
    {
        Write("{\"X\":100,\"Y\":60,\"W\":500,\"H\":420,\"Pinned\":true,\"Compact\":true}");
        Library(Then(() =>
        {
            Assert.Equal((new Rectangle(100, 60, 500, 420), true, false), (Lib.Bounds, Lib.TopMost, PreviewBlock.Visible));
            Ui.Click(Ui.Field<Button>(Lib, "pin"));
            Assert.False(Lib.TopMost);
            Assert.Contains("\"Pinned\": false", File.ReadAllText(Commands));
            Lib.Location = new Point(150, 80); Lib.Close();
            Assert.Contains("\"X\": 150", File.ReadAllText(Commands));
        }));
    });

    [Fact]
    public void Bounds_off_every_screen_open_centred_and_pin_and_compact_go_when_not_remembered() => Isolated(() =>
    {
        Write("{\"X\":5000,\"Y\":5000,\"Pinned\":true,\"RememberPin\":false,\"Compact\":true,\"RememberCompact\":false}");
        Library(Then(() => Assert.Equal((FormStartPosition.CenterScreen, true, false, true), (Lib.StartPosition, Lib.Left < 1280, Lib.TopMost, PreviewBlock.Visible))));
    });

    [Fact]
    public void Preferences_take_effect_at_once_and_restoring_keeps_commands_and_bounds() => Isolated(() =>
    {
        Write("{\"W\":600,\"Items\":[" + Entry("Eco", "echo") + "]}");
        Library(Then(() => Ui.Click(PreferencesButton)),
            Ui.On("Preferências da Biblioteca", f =>
            {
                Ui.Click(f, "Copiar com duplo clique");
                Assert.Equal("Selecione e copie", Ui.Field<Label>(Lib, "status").Text);
                Ui.Get<NumericUpDown>(f).Value = 16;
                Assert.Equal((80, 16f), (List.ItemHeight, Lib.Font.Size));
                Assert.Contains("\"FontSize\": 16", File.ReadAllText(Commands));
                Ui.Click(f, "Restaurar padrões");
            }),
            Ui.On("Restaurar preferências sem apagar comandos?", f => Ui.Click(f, "Yes")),
            Then(() =>
            {
                Assert.Equal((true, 9, 56, "Eco", 600), (LibData.DoubleCopy, LibData.FontSize, List.ItemHeight, string.Join(",", Rows), LibData.W));
                Assert.DoesNotContain(Ui.Forms(), x => x.Text.StartsWith("Preferências"));
            }));
    });
}

public class ThemeTests : LibraryTest
{
    static bool Dark(Control c) => c.BackColor.GetBrightness() < 0.3;
    static void SystemTheme(int light) { using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"); k.SetValue("AppsUseLightTheme", light); }

    [Fact]
    public void The_theme_recolours_every_window_at_once_and_automatic_follows_the_system() => Isolated(() =>
    {
        ComboBox theme = null;
        Library(Then(() => { Item("Gerenciar atalhos").PerformClick(); Ui.Click(PreferencesButton); }),
            Ui.On("Preferências da Biblioteca", f =>
            {
                theme = Ui.All(f).OfType<ComboBox>().First();
                Assert.False(Dark(Lib));
                theme.SelectedItem = "Escuro";
                Assert.True(Dark(Lib) && Dark(f) && Dark(Manager) && Dark(List));
                Assert.Contains("\"Theme\": \"Escuro\"", File.ReadAllText(Commands));
                SystemTheme(1); theme.SelectedItem = "Automático";
                Assert.False(Dark(Lib));
                SystemTheme(0);
            }),
            Ui.When(() => Dark(Lib), () => SystemTheme(1)),
            Ui.When(() => !Dark(Lib), () => { theme.SelectedItem = "Escuro"; theme.FindForm().Close(); Item("Minha licença").PerformClick(); }),
            Ui.On("Minha licença", f => { Assert.True(Dark(f)); Ui.Click(f, "Continuar avaliação"); }), Then(() => Manager.Close()));
    });
}
