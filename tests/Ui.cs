using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace PelreRia.Infoclinica.Launcher.Tests;

/// <summary>
/// Drives the launcher's windows on the message loop of the tests' one UI thread.
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs a test on the one thread that holds every window: Mono's WinForms sends awaited
    /// work to the thread that first made a control.
    /// </summary>
    public static void OnUiThread(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { test(); }
            catch (Exception exception) { failure = exception; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Runs the message loop that <paramref name="run"/> starts while a timer takes the steps in
    /// turn, each again on later ticks until it returns true. Every message box is closed at once,
    /// and their "caption: text" lines are returned; a window still open after 30 s is disposed.
    /// </summary>
    public static List<string> Drive(Action run, params Func<bool>[] steps)
    {
        var boxes = new List<string>();
        var step = 0;
        Exception? failure = null;
        var deadline = DateTime.Now.AddSeconds(30);
        // Two timers: Mono does not fire a timer again while its tick runs, and a step's message
        // box runs its loop inside the stepper's tick.
        using var watcher = new System.Windows.Forms.Timer { Interval = 50 };
        using var stepper = new System.Windows.Forms.Timer { Interval = 50 };
        watcher.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form is not LauncherForm)
                {
                    // Mono's message box keeps its text in this field.
                    boxes.Add(form.Text + ": " + form.GetType()
                        .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form));
                    form.Close();
                }
                else if (DateTime.Now > deadline || failure != null) form.Dispose();
            }
        };
        stepper.Tick += (_, _) =>
        {
            if (step == steps.Length || failure != null) return;
            // A failed assertion is kept for the test, since it would end in the launcher's error box.
            try { if (steps[step]()) step++; }
            catch (Exception exception) { failure = exception; }
        };
        watcher.Start();
        stepper.Start();
        run();
        if (failure != null) throw failure;
        Assert.Equal(steps.Length, step);
        return boxes;
    }

    public static List<string> Run(LauncherForm form, params Func<bool>[] steps)
        => Drive(() => Application.Run(form), steps);

    public static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static T Find<T>(Control parent, string text) where T : Control
        => All(parent).OfType<T>().First(control => control.Text.Contains(text));

    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    public static void Call(object owner, string method, params object[] arguments)
        => owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);

    public static bool WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        return condition();
    }
}
