// Test helper: runs valrorel in this process as valrorel.exe runs (Program.Main, with this process's
// arguments, from this folder, which holds a copy of the tool) and acts as its user. The variable
// VALROREL_CLICKS lists steps "<state>=<Yes|No|None>[@<ms>]": for each, it waits until the window has
// shown that state, and for the milliseconds given, writes what the window shows to standard output,
// then clicks that button, or none; after the last step the window must close. A line a step:
// state|title, its font, size and colour|message|Yes button, or - when hidden|No button|progress bar
// style, or - when hidden|right to left|window size, then for the error view |link <start>+<length> <url>.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Driver
{
    [STAThread]
    static void Main()
    {
        Assembly tool = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valrorel.exe"));
        new Thread(Act) { IsBackground = true }.Start();
        tool.GetType("valrorel.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    private static void Act()
    {
        foreach (string step in Environment.GetEnvironmentVariable("VALROREL_CLICKS").Split(','))
        {
            string[] parts = step.Split('=', '@');
            Form form = WaitFor(parts[0]);
            Thread.Sleep(parts.Length > 2 ? int.Parse(parts[2]) : 0);
            form.Invoke((MethodInvoker)(() =>
            {
                Console.WriteLine(View(form));
                Click(form, parts[1]);
            }));
        }
        // The tool ends this process when its window closes.
        Thread.Sleep(30000);
        Console.WriteLine("The window stayed open after the last step, in " + State(Application.OpenForms[0]));
        Environment.Exit(3);
    }

    /// <summary>
    /// Waits for the window to stay in the state for 50 ms, its view having replaced the designer's message:
    /// the form starts in RollbackRequired before it is shown, and each view follows its state a moment later.
    /// </summary>
    private static Form WaitFor(string state)
    {
        for (int tries = 0, seen = 0; tries < 6000; tries++)
        {
            Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            // Read from this thread, the error view can be between taking the message away and adding its link.
            seen = form != null && State(form) == state && Array.Exists(form.Controls.Find("MessageLabel", true), label => label.Text != "Message") ? seen + 1 : 0;
            if (seen == 5)
            {
                return form;
            }
            Thread.Sleep(10);
        }
        Console.WriteLine("The window never showed " + state);
        Environment.Exit(2);
        return null;
    }

    private static string State(Form form)
    {
        return form.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form).ToString();
    }

    private static Control Find(Form form, string name)
    {
        return form.Controls.Find(name, true)[0];
    }

    private static string View(Form form)
    {
        Control message = Find(form, "MessageLabel");
        Control yes = Find(form, "YesButton");
        var bar = (ProgressBar)Find(form, "pBar");
        Control title = Find(form, "TitleLabel");
        return string.Join("|", State(form), title.Text + " " + title.Font.Name + " " + title.Font.SizeInPoints + " " + ColorTranslator.ToHtml(title.ForeColor),
                           message.Text, yes.Visible ? yes.Text : "-",
                           Find(form, "NoButton").Text, bar.Visible ? bar.Style.ToString() : "-", form.RightToLeft,
                           form.ClientSize.Width + "x" + form.ClientSize.Height) + Link(message as LinkLabel);
    }

    private static string Link(LinkLabel label)
    {
        return label == null ? "" : string.Format("|link {0}+{1} {2}", label.Links[0].Start, label.Links[0].Length, label.Links[0].LinkData);
    }

    private static void Click(Form form, string what)
    {
        if (what != "None")
        {
            ((Button)Find(form, what + "Button")).PerformClick();
        }
    }
}
