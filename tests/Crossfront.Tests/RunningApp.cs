using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// Every test runs the program's message loop; two at once would share Application.OpenForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossfrontDesktop.Tests;

/// <summary>
/// Runs Program.Main on its own STA thread, as the process does, and drives its windows.
/// </summary>
internal sealed class RunningApp : IDisposable
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Every run uses this one STA thread: Mono's WindowsFormsSynchronizationContext posts
    /// through a control made on the first UI thread, so that thread must outlive each run.
    /// </summary>
    private static readonly BlockingCollection<Action> UiJobs = StartUiThread();

    private readonly ManualResetEventSlim _ended = new();
    private readonly List<Form> _earlierForms;
    private int? _exitCode;
    private MainForm? _form;

    private RunningApp(string[] args)
    {
        // Another test's window may still be closing; it is never taken for this one.
        _earlierForms = OpenForms();
        var main = typeof(MainForm).Assembly.GetType("CrossfrontDesktop.Program")!.GetMethod("Main", Members)!;
        UiJobs.Add(() =>
        {
            try
            {
                _exitCode = (int)main.Invoke(null, new object[] { args })!;
            }
            finally
            {
                DetachHandlers(main.DeclaringType!);
                _ended.Set();
            }
        });
    }

    public static RunningApp Start(params string[] args) => new(args);

    public MainForm Form => _form ??= WaitUntil(() => OpenForms().Except(_earlierForms).OfType<MainForm>().FirstOrDefault(f => f.Visible));

    public CoreWebView2 Core => WaitUntil(() => On(f => Field<CoreWebView2?>(f, "_core")));

    public T On<T>(Func<MainForm, T> read) => (T)Form.Invoke(new Func<T>(() => read(Form)));

    public string Screen() => On(f => string.Join("\n", Descendants(Field<OverlayHost>(f, "_overlay")).Where(c => c.Visible).Select(c => c.Text)));

    public bool OverlayVisible() => On(f => Field<OverlayHost>(f, "_overlay").Visible);

    public void Click(string buttonText) => Form.BeginInvoke(new Action(() =>
        Descendants(Form).OfType<Button>().Single(b => b.Text == buttonText && b.Visible).PerformClick()));

    /// <summary>
    /// Sends the keys as Windows Forms does, without waiting: a shortcut may open a modal prompt.
    /// </summary>
    public void Press(Keys keys) => Form.BeginInvoke(new Action(() =>
        typeof(MainForm).GetMethod("ProcessCmdKey", Members)!.Invoke(Form, new object[] { new Message(), keys })));

    /// <summary>
    /// Does on the UI thread what a page engine would: sets the page's fullscreen element or
    /// raises one of the core's events.
    /// </summary>
    public void PageFullscreen(bool on) => On(f =>
    {
        typeof(CoreWebView2).GetProperty(nameof(CoreWebView2.ContainsFullScreenElement))!.SetValue(Core, on);
        return Raise(nameof(CoreWebView2.ContainsFullScreenElementChanged), new object());
    });

    public void PageMessage(string message) => On(_ => Raise(
        nameof(CoreWebView2.WebMessageReceived),
        Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs), Members, null, new object[] { message }, null)!));

    /// <summary>
    /// Throws from a Paint handler, so the error comes out of the message loop as a real one does.
    /// </summary>
    public void ThrowOnUiThread(string message) => Form.BeginInvoke(new Action(() =>
    {
        PaintEventHandler? handler = null;
        handler = (_, _) =>
        {
            Form.Paint -= handler;
            throw new InvalidOperationException(message);
        };
        Form.Paint += handler;
        Form.Invalidate();
    }));

    public Form WaitForDialog(string caption) =>
        WaitUntil(() => OpenForms().Except(_earlierForms).FirstOrDefault(f => f is not MainForm && f.Visible && f.Text == caption));

    /// <summary>
    /// The dialog's texts, including a message box's message, which it draws itself.
    /// </summary>
    public static string DialogText(Form dialog) => string.Join("\n",
        dialog.GetType().GetFields(Members).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog))
            .Concat(Descendants(dialog).Select(c => c.Text)));

    /// <summary>
    /// Types the answer into the prompt and confirms it, or cancels it when the answer is null.
    /// </summary>
    public static void Answer(Form prompt, string? answer) => prompt.BeginInvoke(new Action(() =>
    {
        if (answer is not null)
        {
            Descendants(prompt).OfType<TextBox>().Single().Text = answer;
        }

        Descendants(prompt).OfType<Button>().Single(b => b.Text == (answer is null ? "Cancel" : "OK")).PerformClick();
    }));

    public static void Close(Form form) => form.BeginInvoke(new Action(form.Close));

    public int WaitForExit()
    {
        Assert.True(_ended.Wait(Patience), "Program.Main did not return.");
        return _exitCode!.Value;
    }

    public static T WaitUntil<T>(Func<T?> probe)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            try
            {
                var value = probe();
                if (value is not null && !Equals(value, false))
                {
                    return value;
                }
            }
            catch (InvalidOperationException) when (DateTime.UtcNow < deadline)
            {
                // A form list changed or a handle wasn't there yet; asked again below.
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Waited in vain for the program.");
            }

            Thread.Sleep(50);
        }
    }

    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Members)!.GetValue(owner)!;

    public void Dispose()
    {
        // Dialogs close first, so the main form's loop can end; a failed test may leave one open.
        for (var attempt = 0; attempt < 5 && !_ended.IsSet; attempt++)
        {
            var forms = OpenForms().Except(_earlierForms).Where(f => f.IsHandleCreated && !f.IsDisposed).ToList();
            var dialogs = forms.Where(f => f is not MainForm && f.Visible).ToList();
            foreach (var form in dialogs.Count > 0 ? dialogs : forms)
            {
                try
                {
                    Close(form);
                }
                catch (InvalidOperationException)
                {
                    // Closed meanwhile.
                }
            }

            _ended.Wait(TimeSpan.FromMilliseconds(dialogs.Count > 0 ? 300 : 2000));
        }
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var jobs = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var job in jobs.GetConsumingEnumerable())
            {
                try
                {
                    job();
                }
                catch (Exception)
                {
                    // The test that started the run sees it end without an exit code.
                }
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>
    /// Main installs its error handlers on process-wide events; a process runs it once, so the
    /// next run must not find them there twice.
    /// </summary>
    private static void DetachHandlers(Type program)
    {
        Application.ThreadException -= Handler<ThreadExceptionEventHandler>(program, "OnThreadException");
        AppDomain.CurrentDomain.UnhandledException -= Handler<UnhandledExceptionEventHandler>(program, "OnDomainUnhandledException");
        TaskScheduler.UnobservedTaskException -= Handler<EventHandler<UnobservedTaskExceptionEventArgs>>(program, "OnUnobservedTaskException");
    }

    private static T Handler<T>(Type program, string name) where T : Delegate =>
        (T)Delegate.CreateDelegate(typeof(T), program.GetMethod(name, Members)!);

    private static List<Form> OpenForms()
    {
        lock (Application.OpenForms)
        {
            return Application.OpenForms.Cast<Form>().ToList();
        }
    }

    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    private bool Raise(string eventName, object args)
    {
        var handler = Field<Delegate?>(Core, eventName);
        handler?.DynamicInvoke(Core, args);
        return true;
    }
}

/// <summary>
/// A web server on a free loopback port. Each answer waits for Gate, so a test can hold a page
/// in loading.
/// </summary>
internal sealed class PageServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public PageServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public string Url { get; }

    public int Status { get; set; } = 200;

    public ManualResetEventSlim Gate { get; } = new(true);

    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// A loopback URL where nothing listens.
    /// </summary>
    public static string ClosedUrl() => $"http://127.0.0.1:{FreePort()}/";

    public void Dispose()
    {
        Gate.Set();
        _listener.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            Requests.Enqueue(context.Request.RawUrl);
            _ = Task.Run(() =>
            {
                Gate.Wait();
                context.Response.StatusCode = Status;
                var page = System.Text.Encoding.UTF8.GetBytes("<html><body><canvas></canvas></body></html>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            });
        }
    }
}
