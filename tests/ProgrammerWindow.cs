using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DalmeTo;
using Xunit;

/// <summary>
/// One Form1 for the whole run, on its own UI thread, as Program.Main runs it; its controls are
/// found by name and its buttons clicked with PerformClick.
/// </summary>
public sealed class ProgrammerWindow : IDisposable
{
    private static readonly string[] RunEnds = { "Device firmware is up to date ", "Programming failed ", "No Calberen devices detected", "Firmware file not found" };
    private Form1 form;

    public ProgrammerWindow()
    {
        // As under a debugger, a control touched from another thread than its own throws.
        System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true;
        ManualResetEventSlim shown = new ManualResetEventSlim();
        Exception failure = null;
        Thread ui = new Thread(() =>
        {
            try { form = new Form1(); } catch (Exception e) { failure = e; shown.Set(); return; }
            form.Shown += (sender, e) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "Form1 did not show");
        Assert.Null(failure);
    }

    public string[] Devices => OnUi(() => Control<ComboBox>("DeviceListComboBox").Items.Cast<string>().ToArray());

    public void Refresh()
    {
        OnUi(() => { Control<Button>("refresh_button").PerformClick(); return 0; });
    }

    /// <summary>
    /// Updates the selected device from the pack and waits for the run to end; returns the
    /// console log.
    /// </summary>
    public string Update(string packPath)
    {
        OnUi(() =>
        {
            Control<TextBox>("FilenametextBox").Text = packPath;
            Control<Button>("update_button").PerformClick();
            return 0;
        });
        Stopwatch clock = Stopwatch.StartNew();
        while (!(RunEnds.Contains(OnUi(() => Control<Label>("console_label").Text)) && OnUi(() => Control<Button>("update_button").Enabled)))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "The update did not end: " + Log);
            Thread.Sleep(100);
        }
        // Lets the closed link end the read loop before the next run starts it again.
        Thread.Sleep(500);
        return Log;
    }

    public string Log => OnUi(() => Control<TextBox>("Console_textBox").Text);

    public string Status => OnUi(() => Control<Label>("console_label").Text);

    private T Control<T>(string name) where T : Control
    {
        return (T)form.Controls.Find(name, true).Single();
    }

    private T OnUi<T>(Func<T> read)
    {
        return (T)form.Invoke(read);
    }

    public void Dispose()
    {
        form.BeginInvoke(new Action(form.Close));
    }
}

[CollectionDefinition("Programmer window")]
public class ProgrammerWindowCollection : ICollectionFixture<ProgrammerWindow>
{
}
