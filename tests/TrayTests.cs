public class TrayTests : Sandbox
{
    static void StartProgram(params string[] args) => Ui.Call(typeof(Program), "Main", new object[] { args });

    [Fact]
    public void Start_passes_the_trial_gate_seeds_examples_and_opens_the_manager() => Isolated(() =>
    {
        Ui.Run(() => StartProgram(),
            Ui.On("Minha licença", f => { Assert.Contains(Ui.All(f), c => c.Text == "Período experimental: 30 dias restantes"); Assert.Matches("^[0-9A-F]{64}$", Ui.All(f).OfType<TextBox>().First().Text); Ui.Click(f, "Continuar avaliação"); }),
            Ui.On("Use Ctrl + botão direito", f => Ui.Click(f, "OK")),
            Ui.On("Gerenciar atalhos", f =>
            {
                var list = Ui.Get<ListBox>(f);
                Assert.Contains(list.Items.Cast<string>(), x => x.Contains("Pasta pessoal") && x.Contains("dalnomex://home"));
                Assert.Contains("Pesquisa Google", File.ReadAllText(Path.Combine(Data, "settings.json")));
                Application.Exit();
            }));
    });
}
