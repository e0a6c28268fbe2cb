/// <summary>
/// Allows one running copy: it exits if another process holds the Pro mutex, and refuses while the
/// other edition's mutex exists. After the license check passes, it runs the Quick form and flags
/// any "--startup" argument.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using var appMutex = new Mutex(true, "DALNOMEXQuickAccessPro", out bool mine);
        if (!mine) return;
        if (Mutex.TryOpenExisting("DALNOMEXQuickAccess", out Mutex existing)) {
            existing.Dispose();
            MessageBox.Show("Feche a edição pessoal antes de abrir a Pro.");
            return;
        }
        ApplicationConfiguration.Initialize();
        if (!LicenseGate.Allow()) return;
        Application.Run(new Quick(args.Contains("--startup")));
    }
}
