using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Copy2Deck.Tests;

/// <summary>
/// Runs the program's own MainForm on an STA thread (under Xvfb), filled in for the stand-in Deck
/// (stubs/steamdeck), and calls its private methods. A WinForms timer answers the dialogs that open:
/// first the test's own answers, then message boxes by default (Yes, else OK), recorded in Messages.
/// </summary>
internal sealed class Harness : IDisposable
{
    public const string DeckHome = "/home/deck";
    /// <summary>
    /// A per-run temporary folder for settings, local folders and the trash.
    /// </summary>
    public static readonly string Settings = Path.Combine(Path.GetTempPath(), "copy2deck-tests-" + Environment.TickCount);

    public MainForm Form { get; private set; } = null!;
    public readonly List<string> Messages = [];
    private readonly List<(Func<Form, bool> Match, Action<Form> Act)> answers = [];
    private readonly HashSet<Form> answered = [];
    private readonly List<string> cleanup = [];
    private readonly Thread thread;

    /// <summary>
    /// Set before any MainForm exists, so the program's data and trash go under Settings rather
    /// than the user's own data folder.
    /// </summary>
    static Harness() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Settings);

    public Harness()
    {
        using var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            // Mono posts every await's continuation through one static control, made on the first UI thread: make it on this one.
            var invoker = new Control();
            invoker.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, invoker);
            Form = new MainForm();
            // Runs on the UI thread and checks for open dialogs every 100 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerOpenDialogs();
            timer.Start();
            Form.Shown += (_, _) => ready.Set();
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread, so a hung UI cannot keep the test process alive.
        thread.IsBackground = true;
        thread.Start();
        if (!ready.Wait(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("MainForm did not show.");
        Ui(() =>
        {
            Field<TextBox>("hostBox").Text = "127.0.0.1";
            Field<NumericUpDown>("portBox").Value = 2222;
            Field<TextBox>("userBox").Text = "deck";
            Field<TextBox>("passwordBox").Text = "steamdeck";
        });
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name fails with NullReferenceException.
    /// </summary>
    public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form)!;

    /// <summary>
    /// Invoke blocks the caller until the action has run on the UI thread.
    /// </summary>
    public void Ui(Action action) => Form.Invoke(action);

    public T Ui<T>(Func<T> function) => (T)Form.Invoke(function)!;

    /// <summary>Calls a private MainForm method on the UI thread and waits for the Task it returns.</summary>
    public object? Call(string name, params object?[] arguments)
    {
        // Matches by name and parameter count; two overloads with the same count would make Single
        // throw.
        var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
            .Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        // Only the synchronous part runs inside Invoke. Waiting happens off the UI thread, so
        // continuations resuming on the UI thread can still run.
        object? result = Ui(() => method.Invoke(method.IsStatic ? null : Form, arguments));
        if (result is not Task task)
            return result;
        if (!task.Wait(TimeSpan.FromMinutes(3)))
            throw new TimeoutException(name + " did not finish.");
        // A Task<T> gives back its Result; a task type without that property gives null.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>Answers the next dialog of type T with the given action (which sets its DialogResult).</summary>
    public void Answer<T>(Action<T> answer) where T : Form
    {
        // Locked because the UI timer reads and removes answers while the test thread adds them.
        lock (answers)
            answers.Add((form => form is T, form => answer((T)form)));
    }

    /// <summary>Answers the next message box with the given result.</summary>
    public void AnswerMessage(DialogResult result)
    {
        lock (answers)
            answers.Add((form => form.GetType().Name == "MessageBoxForm", form =>
            {
                Record(form);
                form.DialogResult = result;
            }));
    }

    /// <summary>
    /// Returns the first match in depth-first order and throws when there is none.
    /// </summary>
    public static TControl Find<TControl>(Control root, Func<TControl, bool>? match = null) where TControl : Control
        => Descendants(root).OfType<TControl>().First(c => match?.Invoke(c) ?? true);

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public void Connect()
    {
        Call("ConnectAsync");
        // The failure text carries whatever message boxes the connect attempt showed.
        Assert.True(Ui(() => Field<Renci.SshNet.SftpClient?>("client")?.IsConnected == true), "Not connected: " + string.Join(" | ", Messages));
    }

    /// <summary>A fresh folder on the stand-in Deck (owned by deck), removed when the test ends.</summary>
    public string DeckFolder(string name)
    {
        string path = Path.Combine(DeckHome, name);
        // Removes leftovers from an earlier run so the folder starts empty.
        if (Directory.Exists(path)) Directory.Delete(path, true);
        Directory.CreateDirectory(path);
        Run("chown", "-R deck:deck " + path);
        cleanup.Add(path);
        return path;
    }

    /// <summary>A fresh local folder, removed when the test ends.</summary>
    public string LocalFolder(string name)
    {
        string path = Path.Combine(Settings, "local", name);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        Directory.CreateDirectory(path);
        cleanup.Add(path);
        return path;
    }

    public static void Run(string program, string arguments)
    {
        // Runs the program directly without a shell and waits for it; the exit code is not
        // checked.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
    }

    private void AnswerOpenDialogs()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            // A form stays open until its posted answer runs, so one already answered is skipped
            // on later ticks.
            if (form == Form || !form.Visible || answered.Contains(form)) continue;
            bool handled;
            lock (answers)
            {
                // Takes the first queued answer that matches, so answers for the same dialog type
                // are used in the order they were queued.
                int index = answers.FindIndex(a => a.Match(form));
                handled = index >= 0;
                if (handled)
                {
                    var act = answers[index].Act;
                    answers.RemoveAt(index);
                    // Posted, so that a message box the answer opens does not stop this timer.
                    form.BeginInvoke(() => act(form));
                }
            }
            // No queued answer: Yes for yes/no questions, otherwise OK.
            if (!handled && form.GetType().Name == "MessageBoxForm")
            {
                Record(form);
                var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
                form.DialogResult = buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
                handled = true;
            }
            if (handled) answered.Add(form);
        }
    }

    private void Record(Form messageBox)
    {
        var text = messageBox.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(messageBox) as string;
        // Stored as "title: text", the form the tests' StartsWith checks expect.
        lock (Messages) Messages.Add(messageBox.Text + ": " + text);
    }

    public void Dispose()
    {
        // Close may throw InvalidOperationException when the form is already gone.
        try { Ui(() => Form.Close()); } catch (InvalidOperationException) { }
        // The join is bounded, and the folders are removed even if the UI thread has not ended.
        thread.Join(TimeSpan.FromSeconds(20));
        foreach (string path in cleanup)
            if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
