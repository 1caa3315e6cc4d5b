using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SetupBootstrapper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupBootstrapper.Tests;

/// <summary>
/// Drives the installer's windows on one UI thread: message boxes are answered Yes and their texts
/// kept; controls are found by the label beside them, since the form gives them no names.
/// </summary>
internal sealed class Ui
{
    public static readonly string CloudHost =
        "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STUB_CLOUD_PORT") ?? "18080");

    public readonly List<string> Messages = new();

    // Mono's WinForms posts every async continuation to the first UI thread, so all windows of
    // the run live on this one thread.
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Thread UiThread = StartUiThread();

    public static void Run(Action<Ui> body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            var ui = new Ui();
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) => ui.AnswerMessageBoxes();
            timer.Start();
            try { body(ui); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "UI thread timed out");
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>Shows the form modally as Main does and runs the script once it is shown.</summary>
    public void ShowDialog(Form form, Func<Task> script)
    {
        Exception? failure = null;
        form.Shown += async (_, _) =>
        {
            try { await script(); }
            catch (Exception ex) { failure = ex; }
            if (form.Visible) form.Close();
        };
        form.ShowDialog();
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>A mouse press and click, then waits until the form closed or a message box came.</summary>
    public async Task Press(Form form, string buttonText, bool mouse = true)
    {
        var button = Find<Button>(form, control => control.Text == buttonText);
        var messages = Messages.Count;
        if (mouse)
        {
            Invoke(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        Invoke(button, "OnClick", EventArgs.Empty);
        await Until(() => !form.Visible || Messages.Count > messages);
    }

    public static async Task Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(40);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for the form");
            await Task.Delay(20);
        }
    }

    /// <summary>The control of type T on the row of the label with this text, nearest to its right.</summary>
    public static T Field<T>(Control root, string label) where T : Control
    {
        var caption = Find<Label>(root, control => control.Text == label);
        return caption.Parent.Controls.OfType<T>()
            .Where(control => control.Left > caption.Left && Math.Abs(control.Top - caption.Top) <= 6)
            .OrderBy(control => control.Left)
            .First();
    }

    public static void Type(Control root, string label, object value) => Field<TextBox>(root, label).Text = value.ToString();

    public static TabPage Tab(Form form, int index) => Find<TabControl>(form, _ => true).TabPages[index];

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All<T>(root).FirstOrDefault(match) ?? throw new InvalidOperationException($"No {typeof(T).Name} found");

    private static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control control in root.Controls)
        {
            if (control is T found) yield return found;
            foreach (var inner in All<T>(control)) yield return inner;
        }
    }

    public static void Invoke(Control control, string method, EventArgs args)
    {
        var type = control.GetType();
        MethodInfo? info = null;
        for (; info == null && type != null; type = type.BaseType)
        {
            info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null);
        }

        info!.Invoke(control, new object[] { args });
    }

    /// <summary>Distinct ports free right now (all are held open together while picked).</summary>
    public static int[] FreePorts(int count)
    {
        var listeners = Enumerable.Range(0, count).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        listeners.ForEach(listener => listener.Start());
        var ports = listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
        listeners.ForEach(listener => listener.Stop());
        return ports;
    }

    private void AnswerMessageBoxes()
    {
        foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList())
        {
            var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box);
            Messages.Add(text as string ?? box.Text);
            box.DialogResult = DialogResult.Yes;
        }
    }
}

/// <summary>
/// The tests install into the installer's real places on this machine. An install found there is
/// moved aside first and put back at the end.
/// </summary>
public sealed class ExistingInstall : IDisposable
{
    private readonly Dictionary<string, byte[]> _files = new();

    public ExistingInstall()
    {
        var state = Program.LoadState();
        var paths = state == null
            ? new[] { Program.StatePath }
            : new[]
            {
                Program.StatePath,
                Path.Combine(state.BackendInstallDir, Program.ServerSettingsFileName),
                Path.Combine(state.FrontendInstallDir, Program.ClientSettingsFileName)
            };
        foreach (var path in paths.Where(File.Exists))
        {
            _files[path] = File.ReadAllBytes(path);
            File.Delete(path);
        }
    }

    public void Dispose()
    {
        foreach (var file in _files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Key)!);
            File.WriteAllBytes(file.Key, file.Value);
        }
    }
}

[CollectionDefinition("machine")]
public sealed class MachineCollection : ICollectionFixture<ExistingInstall>
{
}
