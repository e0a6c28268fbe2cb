using System.Diagnostics;
using Microsoft.Win32;

/// <summary>The Command Library, opened from the tray menu as a user opens it.</summary>
public abstract class LibraryTest : TrayTest
{
    private protected CommandLibrary Lib;
    private protected LibraryData LibData => Ui.Field<LibraryData>(Lib, "data");
    protected ListBox List => Ui.Field<ListBox>(Lib, "list");
    protected string Rows => string.Join(",", List.Items.Cast<string>());
    protected Button PreferencesButton => Ui.All(Lib).OfType<Button>().First(b => b.AccessibleName == "Preferências");
    protected static string Commands => Path.Combine(DataDir, "commands.json");
    protected static string Saved => File.ReadAllText(Commands);

    protected void Library(params Func<Action>[] steps) =>
        Tray(new[] { Then(() => Item("Biblioteca de Comandos").PerformClick()), Ui.On("Biblioteca de Comandos", f => Lib = (CommandLibrary)f) }.Concat(steps).Append(Exit).ToArray());
    protected static void Write(string json) { Directory.CreateDirectory(DataDir); File.WriteAllText(Commands, json); }
    protected static string Entry(string name, string content, string more = "\"Category\":\"PowerShell\"") => $"{{\"Name\":\"{name}\",\"Content\":\"{content}\",{more}}}";
}

public class BrowseTests : LibraryTest
{
    [Fact]
    public void Search_filters_and_chips_choose_the_rows_and_the_preview_follows() => Isolated(() =>
    {
        Write("{\"Items\":[" + Entry("Listar", "Get-ChildItem", "\"Category\":\"PowerShell\",\"Description\":\"Lista arquivos\",\"Favorite\":true,\"Count\":1,\"Last\":\"2026-01-02\"") + "," +
              Entry("Versão", "ver", "\"Category\":\"CMD\",\"Count\":5,\"Last\":\"2026-03-01\"") + "," + Entry("Rede", "ipconfig", "\"Category\":\"CMD\",\"Description\":\"Mostra a rede\"") + "]}");
        Library(Then(() =>
        {
            var (search, filter, chips) = (Ui.Field<TextBox>(Lib, "search"), Ui.Field<ComboBox>(Lib, "filter"), Ui.Field<FlowLayoutPanel>(Lib, "chips").Controls.Cast<Control>());
            Assert.Equal(new[] { "Todos", "Favoritos", "Recentes", "Mais utilizados", "CMD", "PowerShell" }, filter.Items.Cast<string>());
            Assert.Equal(filter.Items.Cast<string>(), chips.Select(c => c.Text));
            Assert.Equal(("3 comandos cadastrados", "Duplo clique para copiar"), (Ui.Field<Label>(Lib, "count").Text, Ui.Field<Label>(Lib, "status").Text));
            foreach (var (text, rows) in new[] { ("REDE", "Rede"), ("childitem", "Listar"), ("cmd", "Versão,Rede"), ("arquivos", "Listar"), ("", "Listar,Versão,Rede") })
            { search.Text = text; Assert.Equal(rows, Rows); }
            foreach (var (choice, rows) in new[] { ("Favoritos", "Listar"), ("Recentes", "Versão,Listar"), ("Mais utilizados", "Versão,Listar,Rede") })
            { filter.SelectedItem = choice; Assert.Equal(rows, Rows); }
            Ui.Click(chips.Single(c => c.Text == "CMD"));
            Assert.Equal(("CMD", "Versão,Rede", "ver"), (filter.Text, Rows, Ui.Field<TextBox>(Lib, "preview").Text));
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
                Assert.Equal(("ping srv -n 4 srv", 1, true, false, "✓ Comando copiado"), (Clipboard.GetText(), LibData.Items[0].Count, LibData.Items[0].Last != null, Lib.Visible, Ui.Field<Label>(Lib, "status").Text));
                Assert.Contains("\"Count\": 1", Saved);
            }));
    });

    [Fact]
    public void Copy_gives_the_focus_back_to_the_window_that_had_it() => Isolated(() =>
    {
        Write("{\"ReturnFocus\":true,\"Items\":[" + Entry("Eco", "echo oi") + "]}");
        using var clock = Process.Start("xclock", "-title relogio");
        try
        {
            Library(Then(() => Host("xdotool", "search --sync --name relogio windowfocus")),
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
            Ui.On("Novo comando", f => { Fill(f, "Eco", "echo oi"); Ui.Click(f, "Salvar comando"); }),
            Then(() => { Assert.Equal("Eco", List.SelectedItem); Ui.Click(Lib, "Duplicar"); }),
            Ui.On("Novo comando", f => { Assert.Equal("Eco - Cópia", Ui.Get<TextBox>(f).Text); Ui.Click(f, "Salvar comando"); }), Ui.On("Conteúdo duplicado", f => Ui.Click(f, "Yes")),
            Then(() =>
            {
                Assert.Equal("Listar arquivos,Pasta atual,Versão do Windows,Eco,Eco - Cópia", Names);
                Ui.Call(Lib, "MoveItem", -1);
                Assert.Equal(("Listar arquivos,Pasta atual,Versão do Windows,Eco - Cópia,Eco", "Eco - Cópia"), (Names, List.SelectedItem));
                Ui.Call(List, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, List.ClientSize.Width - 50, 20, 0));
                Assert.Equal((false, 0), (LibData.Items[0].Favorite, List.SelectedIndex));
                Ui.Click(Lib, "Editar");
            }),
            Ui.On("Editar comando", f => { Fill(f, "Eco 2", "echo dois"); Ui.Click(f, "Salvar comando"); }),
            Then(() => { Assert.Equal("Eco 2", LibData.Items[0].Name); List.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Excluir").PerformClick(); }),
            Ui.On("Excluir este comando?", f => Ui.Click(f, "Yes")),
            Then(() => { Assert.Equal("Pasta atual,Versão do Windows,Eco - Cópia,Eco", Names); Assert.DoesNotContain("Eco 2", Saved); }));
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
            Assert.Equal(("Listar arquivos,Pasta atual,Versão do Windows", false), (Rows, File.Exists(Commands)));
            Ui.Call(Lib, "MoveItem", 1);
            var first = Saved;
            Assert.False(File.Exists(Commands + ".bak"));
            Ui.Call(Lib, "MoveItem", 1);
            Assert.Equal((first, first), (File.ReadAllText(Commands + ".bak"), File.ReadAllText(daily)));
            Ui.Call(Lib, "MoveItem", -1);
            Assert.Equal((first, false), (File.ReadAllText(daily), File.Exists(Commands + ".tmp")));
        }));
    });

    [Fact]
    public void Unreadable_files_give_a_message_empty_settings_and_an_untouched_read_only_library() => Isolated(() =>
    {
        Write("{ quebrado"); File.WriteAllText(SettingsFile, "{ quebrado");
        Tray(Ok("Configuracao nao carregada"), Then(() => { Assert.Empty(Data.Items); Item("Biblioteca de Comandos").PerformClick(); }), Ok("Biblioteca não carregada; arquivo preservado."),
            Ui.On("Biblioteca de Comandos", f => { Assert.Empty(Ui.Field<ListBox>(f, "list").Items); Ui.Click(f, "+ Novo"); Ui.Call(f, "Import"); f.Close(); }),
            Then(() => { Assert.Equal("{ quebrado", Saved); Assert.Empty(Ui.Forms()); }), Exit);
    });

    [Fact]
    public void Export_writes_all_the_data_and_import_takes_only_new_items() => Isolated(() =>
    {
        string exported = Path.Combine(Home, "comandos.json"), other = Path.Combine(Home, "outros.json");
        File.WriteAllText(other, "{\"Theme\":\"Escuro\",\"Items\":[null," + Entry("", "x") + "," + Entry("Vazio", " ") + "," + Entry("Pasta atual", "Get-Location") + "," + Entry("Novo", "echo") + "," + Entry("Novo", "echo") + "]}");
        Library(Then(() => Ui.Call(Lib, "Export")), Ui.FileDialog(exported),
            Then(() => { Assert.Contains("\"FontSize\":9", File.ReadAllText(exported)); Assert.Contains("Listar arquivos", File.ReadAllText(exported)); Ui.Call(Lib, "Import"); }), Ui.FileDialog(other),
            Then(() => Assert.Equal(("Listar arquivos,Pasta atual,Versão do Windows,Novo", "Claro"), (Rows, LibData.Theme))));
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
            Lib.Location = new Point(150, 80); Lib.Close();
            Assert.Equal((false, true, true), (Lib.TopMost, Saved.Contains("\"Pinned\": false"), Saved.Contains("\"X\": 150")));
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
                Ui.Get<NumericUpDown>(f).Value = 16;
                Assert.Equal(("Selecione e copie", 80, 16f, true), (Ui.Field<Label>(Lib, "status").Text, List.ItemHeight, Lib.Font.Size, Saved.Contains("\"FontSize\": 16")));
                Ui.Click(f, "Restaurar padrões");
            }),
            Ui.On("Restaurar preferências sem apagar comandos?", f => Ui.Click(f, "Yes")),
            Then(() =>
            {
                Assert.Equal((true, 9, 56, "Eco", 600), (LibData.DoubleCopy, LibData.FontSize, List.ItemHeight, Rows, LibData.W));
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
                theme = Ui.Get<ComboBox>(f);
                Assert.False(Dark(Lib));
                theme.SelectedItem = "Escuro";
                Assert.True(Dark(Lib) && Dark(f) && Dark(Manager) && Dark(List) && Saved.Contains("\"Theme\": \"Escuro\""));
                SystemTheme(1); theme.SelectedItem = "Automático";
                Assert.False(Dark(Lib));
                SystemTheme(0);
            }),
            Ui.When(() => Dark(Lib), () => SystemTheme(1)),
            Ui.When(() => !Dark(Lib), () => { theme.SelectedItem = "Escuro"; theme.FindForm().Close(); Item("Minha licença").PerformClick(); }),
            Ui.On("Minha licença", f => { Assert.True(Dark(f)); Ui.Click(f, "Continuar avaliação"); }), Then(() => Manager.Close()));
    });
}
