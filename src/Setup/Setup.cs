using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;

static class Setup
{
    const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DALNOMEXQuickAccessPro";
    const string Run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DALNOMEX", "QuickAccessPro");
    static string Exe = Path.Combine(Dir, "DALNOMEX.exe");
    static string Link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DALNOMEX Quick Access Pro.lnk");
    static string Desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DALNOMEX Quick Access Pro.lnk");

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            using var instance = new Mutex(false, "ObleMex");
            if (!instance.WaitOne(0)) throw new Exception("Outro instalador está aberto.");
            if (Mutex.TryOpenExisting("DALNOMEXQuickAccessPro", out var running)) { running.Dispose(); throw new Exception("Feche o Quick Access pelo menu Sair antes de continuar."); }
            if (args.Contains("--uninstall")) { Uninstall(); return; }

            using var form = new Form { Text = "DALNOMEX Installer — V1.6.0", Width = 650, Height = 480, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new Font("Segoe UI", 10), BackColor = Color.White };
            form.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24), AutoScroll = true };
            form.Controls.Add(panel);
            var brand = Line("DALNOMEX", 45); brand.Font = new Font("Segoe UI", 19, FontStyle.Bold); brand.ForeColor = Color.FromArgb(22, 135, 123); panel.Controls.Add(brand);
            panel.Controls.Add(Line("Quick Access Pro - Atualização V1.6.0", 28));
            panel.Controls.Add(Line("Novo pacote inteiro: offline, integridade e instalação segura.", 28));
            panel.Controls.Add(new TextBox { Text = Dir, ReadOnly = true, Width = 570 });
            panel.Controls.Add(Line(Directory.Exists(Dir) ? "Instalação anterior detectada: atualização no mesmo local." : "Nova instalação.", 28));
            var desktop = new CheckBox { Text = "Criar atalho na área de trabalho", Checked = true, AutoSize = true };
            var startMenu = new CheckBox { Text = "Adicionar ao menu Iniciar", Checked = true, AutoSize = true };
            var startup = new CheckBox { Text = "Iniciar automaticamente com o Windows", Checked = Registry.CurrentUser.OpenSubKey(Run)?.GetValue("DALNOMEXQuickAccessPro") is not null, AutoSize = true };
            panel.Controls.Add(desktop); panel.Controls.Add(startMenu); panel.Controls.Add(startup);
            var install = new Button { Text = "Instalar", Width = 180, Height = 42, BackColor = Color.FromArgb(22, 135, 123), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            panel.Controls.Add(install); form.AcceptButton = install;
            if (form.ShowDialog() != DialogResult.OK) return;
            bool deskOption = desktop.Checked, autoRun = startup.Checked, menu = startMenu.Checked;

            using var progress = new Form { Text = "DALNOMEX — Instalando", Width = 550, Height = 160, StartPosition = FormStartPosition.CenterScreen, ControlBox = false };
            var status = new Label { Dock = DockStyle.Top, Height = 45, TextAlign = ContentAlignment.MiddleCenter };
            var bar = new ProgressBar { Dock = DockStyle.Top, Maximum = 100 };
            progress.Controls.Add(bar); progress.Controls.Add(status); progress.Show();
            void Step(int v, string text) { status.Text = text; bar.Value = v; progress.Refresh(); }

            Step(10, "Verificando integridade do pacote...");
            using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")!)
                if (Convert.ToHexString(SHA256.HashData(embedded)) != Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PayloadHash").Value) throw new Exception("Pacote corrompido.");

            Step(25, "Preparando arquivos...");
            var stage = Dir + ".stage-" + Guid.NewGuid().ToString("N"); var backup = Dir + ".backup-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(stage);
            using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")!)
            using (var archive = new ZipArchive(embedded)) archive.ExtractToDirectory(stage);
            Step(55, "Arquivos extraídos. Preparando atualização...");
            if (!File.Exists(Path.Combine(stage, "DALNOMEX.exe"))) throw new Exception("Pacote incompleto.");
            File.Copy(Environment.ProcessPath!, Path.Combine(stage, "Desinstalar.exe"));
            if (Directory.Exists(Dir)) Directory.Move(Dir, backup);
            try { Directory.Move(stage, Dir); }
            catch { if (Directory.Exists(backup)) Directory.Move(backup, Dir); throw; }

            Step(75, "Configurando atalhos e registro...");
            if (menu) CreateShortcut(Link); else if (File.Exists(Link)) File.Delete(Link);
            if (deskOption) CreateShortcut(Desktop); else if (File.Exists(Desktop)) File.Delete(Desktop);
            using (var key = Registry.CurrentUser.CreateSubKey(Key)!)
            {
                key.SetValue("DisplayName", "DALNOMEX Quick Access Pro");
                key.SetValue("DisplayVersion", "1.6.0");
                key.SetValue("Publisher", "DALNOMEX");
                key.SetValue("InstallLocation", Dir);
                key.SetValue("DisplayIcon", Exe);
                key.SetValue("UninstallString", "\"" + Path.Combine(Dir, "Desinstalar.exe") + "\" --uninstall");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
            using (var run = Registry.CurrentUser.CreateSubKey(Run)!)
            {
                if (autoRun) run.SetValue("DALNOMEXQuickAccessPro", "\"" + Exe + "\" --startup");
                else if ((run.GetValue("DALNOMEXQuickAccessPro") as string ?? "").Contains(Exe, StringComparison.OrdinalIgnoreCase)) run.DeleteValue("DALNOMEXQuickAccessPro", false);
            }
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Step(100, "Instalação concluída!");
            progress.Close();

            using var done = new Form { Text = "DALNOMEX — Instalação concluída", Width = 490, Height = 235, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 11), BackColor = Color.White };
            var c = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(22), WrapContents = false };
            done.Controls.Add(c);
            c.Controls.Add(new Label { Text = "Instalação concluída com sucesso!", AutoSize = true, ForeColor = Color.FromArgb(22, 135, 123), Font = new Font("Segoe UI", 15, FontStyle.Bold) });
            c.Controls.Add(new Label { Text = "Seus dados pessoais foram mantidos.", AutoSize = true });
            var launch = new CheckBox { Text = "Abrir DALNOMEX Quick Access Pro", Checked = true, AutoSize = true };
            c.Controls.Add(launch);
            var ok = new Button { Text = "Concluir", Width = 150, Height = 38, DialogResult = DialogResult.OK };
            c.Controls.Add(ok); done.AcceptButton = ok;
            if (done.ShowDialog() == DialogResult.OK && launch.Checked) Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DALNOMEX - Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    static void CreateShortcut(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = Exe;
        shortcut.WorkingDirectory = Dir;
        shortcut.IconLocation = Exe + ",0";
        shortcut.Save();
    }

    static void Uninstall()
    {
        if (MessageBox.Show("Desinstalar o aplicativo? Seus dados pessoais serão mantidos.", "DALNOMEX", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        foreach (var link in new[] { Link, Desktop }) if (File.Exists(link)) File.Delete(link);
        using (var run = Registry.CurrentUser.OpenSubKey(Run, true)) if ((run?.GetValue("DALNOMEXQuickAccessPro") as string ?? "").Contains(Exe, StringComparison.OrdinalIgnoreCase)) run?.DeleteValue("DALNOMEXQuickAccessPro", false);
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        var remove = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        remove.ArgumentList.Add("-NoProfile"); remove.ArgumentList.Add("-Command");
        remove.ArgumentList.Add("Wait-Process -Id " + Environment.ProcessId + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + Dir.Replace("'", "''") + "' -Recurse -Force");
        Process.Start(remove);
    }
    internal static Label Line(string t, int h = 28) => new() { Text = t, Width = 570, Height = h, ForeColor = Color.FromArgb(35, 45, 50) };
}
