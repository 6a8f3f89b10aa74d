namespace Oblera.Tests;

/// <summary>
/// A form shown on its own UI thread with a message loop, as another program's window would be.
/// </summary>
public sealed class TestForm : IDisposable
{
    public Form Form { get; private set; } = null!;
    private readonly Thread thread;

    public TestForm(Action<Form> build, int width = 600, int height = 500)
    {
        var shown = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            Form = new Form { Text = "Oblera test form", StartPosition = FormStartPosition.Manual, Location = new Point(20, 20), Size = new Size(width, height) };
            build(Form);
            Form.Shown += (_, _) =>
            {
                Form.Activate();
                shown.Set();
            };
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the test form did not show");
        Application.DoEvents();
    }

    public T Invoke<T>(Func<T> read) => (T)Form.Invoke(read);

    public int Handle(string controlName) => Invoke(() => (int)Form.Controls[controlName]!.Handle);

    public void Dispose()
    {
        Form.Invoke(Form.Close);
        thread.Join(TimeSpan.FromSeconds(10));
    }
}
