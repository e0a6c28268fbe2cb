using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Every test runs in a process of its own (this assembly is its program too), in a new temporary home.</summary>
public abstract class Sandbox
{
    protected static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALNOMEX", "QuickAccessPro");
    protected static string Home => Environment.GetEnvironmentVariable("HOME");

    protected void Isolated(Action body, [CallerMemberName] string test = "")
    {
        string name = GetType().FullName + " " + test;
        if (Environment.GetEnvironmentVariable("SANDBOX_TEST") == name) { body(); return; }
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalnomex-" + Guid.NewGuid().ToString("N"))).FullName;
        var start = new ProcessStartInfo("mono", $"--debug \"{new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath}\" {name}") { UseShellExecute = false, RedirectStandardError = true };
        var env = start.EnvironmentVariables;
        env["HOME"] = home; env["SANDBOX_TEST"] = name; env["PATH"] = Directory.CreateDirectory(home + "/bin").FullName + ":" + env["PATH"];
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" }) env.Remove(v);
        using var child = Process.Start(start);
        var error = child.StandardError.ReadToEndAsync();
        bool ended = child.WaitForExit(120000); if (!ended) child.Kill();
        try { Assert.True(ended && child.ExitCode == 0, $"{name} {(ended ? "failed" : "timed out")}:\n{error.Result}"); }
        finally { Directory.Delete(home, true); }
    }

    [STAThread]
    static int Main(string[] args)
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        var type = typeof(Sandbox).Assembly.GetType(args[0]);
        try { type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null); return 0; }
        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); return 1; }
    }

    /// <summary>A program on this test's PATH that writes the arguments it was given into its log.</summary>
    protected static string Fake(string name)
    {
        string program = Path.Combine(Home, "bin", name), log = Path.Combine(Home, name + ".log");
        File.WriteAllText(program, $"#!/bin/sh\necho \"$@\" >> '{log}'\n");
        Host("chmod", $"+x '{program}'");
        return log;
    }

    /// <summary>Runs a program of the host (xdotool, say) and gives its output.</summary>
    protected static string Host(string program, string arguments)
    { using var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }); return p.StandardOutput.ReadToEnd().Trim(); }
}

/// <summary>Drives the program's forms on this thread; a step gives its action once it is ready for it.</summary>
static class Ui
{
    public static void Run(Action start, params Func<Action>[] steps)
    {
        var left = new Queue<Func<Action>>(steps); var since = DateTime.Now; Exception failure = null;
        void fail(Exception e) { failure ??= e; left.Clear(); Application.Exit(); }
        // Mono fires no timer while its Tick runs: an action, which may open a modal dialog, is posted to run after it.
        using var poster = new Control(); poster.CreateControl();
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            try
            {
                var waited = (DateTime.Now - since).TotalSeconds;
                if (waited > 20) throw new TimeoutException(left.Count == 0 ? "still running after the last step" : $"step {steps.Length - left.Count + 1} waited; open: " + string.Join(" | ", Forms().Select(Describe)));
                // A window that an action closes goes at the next turn of its loop: the next step waits a moment.
                if (left.Count == 0 || waited < 0.2 || left.Peek()() is not Action act) return;
                left.Dequeue(); since = DateTime.Now.AddSeconds(1);
                poster.BeginInvoke(new Action(() => { try { since = DateTime.Now; act(); since = DateTime.Now; } catch (Exception e) { fail(e); } }));
            }
            catch (Exception e) { fail(e); }
        };
        timer.Start(); start();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        Assert.Empty(left);
    }

    public static IEnumerable<Form> Forms() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
    public static string Describe(Form f) => f.Text + " " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
    /// <summary>Acts on the newest visible window whose title or message holds text.</summary>
    public static Func<Action> On(string text, Action<Form> act, Func<Form, bool> which = null) => () => Forms().LastOrDefault(f => Describe(f).Contains(text) && (which ?? (_ => true))(f)) is Form f ? () => act(f) : null;
    public static Func<Action> After(int milliseconds, Action act) { DateTime? start = null; return () => (start ??= DateTime.Now).AddMilliseconds(milliseconds) <= DateTime.Now ? act : null; }
    public static Func<Action> When(Func<bool> condition, Action act) => () => condition() ? act : null;
    /// <summary>Answers Mono's open or save dialog with a path.</summary>
    public static Func<Action> FileDialog(string path) => On("", f =>
    {
        All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Click(All(f).OfType<Button>().First(b => b.Text is "Save" or "Open"));
    }, f => f.GetType().Name == "DialogForm");

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    public static T Get<T>(Control root, string text = null) where T : Control => All(root).OfType<T>().First(c => text == null || c.Text == text);
    /// <summary>Clicks a button or check box, as the mouse would.</summary>
    public static void Click(Control root, string text) => Click(Get<ButtonBase>(root, text));
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    public static object Call(object o, string name, params object[] args) => (o as Type ?? o.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o is Type ? null : o, args);
}
