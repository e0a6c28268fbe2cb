using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test runs in a process of its own (this assembly is that process's program too), with a new
/// temporary home: its data folder, Mono registry, mutexes and statics start empty.
/// </summary>
public abstract class Sandbox
{
    protected static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALNOMEX", "QuickAccessPro");

    protected void Isolated(Action body, [CallerMemberName] string test = "")
    {
        string name = GetType().FullName + " " + test;
        if (Environment.GetEnvironmentVariable("SANDBOX_TEST") == name) { body(); return; }
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalnomex-" + Guid.NewGuid().ToString("N"))).FullName;
        var start = new ProcessStartInfo("mono", $"--debug \"{new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath}\" {name}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["SANDBOX_TEST"] = name;
        start.EnvironmentVariables["PATH"] = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName + ":" + start.EnvironmentVariables["PATH"];
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" }) start.EnvironmentVariables.Remove(v);
        using var child = Process.Start(start);
        var output = child.StandardOutput.ReadToEndAsync(); var error = child.StandardError.ReadToEndAsync();
        bool ended = child.WaitForExit(120000); if (!ended) child.Kill();
        try { Assert.True(ended && child.ExitCode == 0, $"{name} {(ended ? "failed" : "timed out")}:\n{output.Result}\n{error.Result}"); }
        finally { Directory.Delete(home, true); }
    }

    protected static string Home => Environment.GetEnvironmentVariable("HOME");

    /// <summary>A program on this test's PATH that writes the arguments it was given into its log.</summary>
    protected static string Fake(string name)
    {
        string program = Path.Combine(Home, "bin", name), log = Path.Combine(Home, name + ".log");
        File.WriteAllText(program, $"#!/bin/sh\necho \"$@\" >> '{log}'\n");
        Process.Start("chmod", $"+x '{program}'").WaitForExit();
        return log;
    }

    /// <summary>Runs a program of the host (xdotool, say), waits for it and gives its output.</summary>
    protected static string Host(string program, string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output.Trim();
    }

    [STAThread]
    static int Main(string[] args)
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        var type = typeof(Sandbox).Assembly.GetType(args[0]);
        try { type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null); return 0; }
        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); return 1; }
    }
}

/// <summary>Drives the program's forms on this thread: modal dialogs are answered while they are open.</summary>
static class Ui
{
    /// <summary>Runs start; every 50 ms the next step is asked for its action, which runs once it has one.</summary>
    public static void Run(Action start, params Func<Action>[] steps)
    {
        var left = new Queue<Func<Action>>(steps); var since = DateTime.Now; Exception failure = null;
        void fail(Exception e) { failure ??= e; left.Clear(); Application.Exit(); }
        // Mono fires no timer again while its Tick runs, so an action, which may open a modal dialog, is posted to run after it.
        using var poster = new Control(); poster.CreateControl();
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            try
            {
                if (left.Count == 0 && (DateTime.Now - since).TotalSeconds > 20) throw new TimeoutException("still running after the last step");
                // The window that an action closes goes at the next turn of its loop: the next step waits a moment.
                if (left.Count == 0 || (DateTime.Now - since).TotalMilliseconds < 200) return;
                var act = left.Peek()();
                if (act != null) { left.Dequeue(); since = DateTime.Now; poster.BeginInvoke(new Action(() => { try { act(); since = DateTime.Now; } catch (Exception e) { fail(e); } })); }
                else if ((DateTime.Now - since).TotalSeconds > 20) throw new TimeoutException($"step {steps.Length - left.Count + 1} waited; open: " + string.Join(" | ", Forms().Select(Describe)));
            }
            catch (Exception e) { fail(e); }
        };
        timer.Start(); start();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        Assert.Empty(left);
    }

    public static IEnumerable<Form> Forms() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
    static string Message(Form f) => f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
    public static string Describe(Form f) => f.Text + " " + Message(f);
    /// <summary>The newest visible window whose title or message holds text.</summary>
    public static Form Find(string text) => Forms().LastOrDefault(f => Describe(f).Contains(text));
    public static Func<Action> On(string text, Action<Form> act) => () => Find(text) is Form f ? () => act(f) : null;
    /// <summary>A step that acts once it has waited so long.</summary>
    public static Func<Action> After(int milliseconds, Action act) { DateTime? start = null; return () => (start ??= DateTime.Now).AddMilliseconds(milliseconds) <= DateTime.Now ? act : null; }
    /// <summary>A step that waits until the condition holds.</summary>
    public static Func<Action> When(Func<bool> condition, Action act) => () => condition() ? act : null;

    /// <summary>Answers Mono's open or save dialog with a path.</summary>
    public static Func<Action> FileDialog(string path) => On("", f => f.GetType().Name == "DialogForm", f =>
    {
        All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Click(All(f).OfType<Button>().First(b => b.Text is "Save" or "Open"));
    });
    public static Func<Action> On(string text, Func<Form, bool> which, Action<Form> act) => () => Forms().LastOrDefault(f => Describe(f).Contains(text) && which(f)) is Form f ? () => act(f) : null;

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    public static T Get<T>(Control root, string text = null) where T : Control => All(root).OfType<T>().First(c => text == null || c.Text.Replace("&", "") == text);
    /// <summary>Clicks a button or check box by its text, as the mouse would.</summary>
    public static void Click(Control root, string text) => Click(Get<ButtonBase>(root, text));
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
    public static object Call(object o, string name, params object[] args) => (o as Type ?? o.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o is Type ? null : o, args);
}
