namespace MelmeDorSetup.Tests;

/// <summary>
/// The entry point of the child process Sandbox.Drive starts: it opens the real SetupForm and
/// presses its buttons the way a user would, then prints the form's exit code. "installed" and
/// "uninstall" call SetupEngine directly in the same isolated process.
/// </summary>
internal static class WizardDriver
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args[0] == "installed")
        {
            Console.WriteLine(SetupEngine.GetInstalledPath());
            return 0;
        }

        if (args[0] == "uninstall")
        {
            SetupEngine.Uninstall(SetupEngine.GetInstalledPath());
            return 0;
        }

        var form = new SetupForm();
        var steps = new Queue<Func<bool>>(Script(form, args));
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow > deadline)
            {
                Console.WriteLine("timed out");
                Environment.Exit(2);
            }

            // Each step waits until its control is there and usable, then acts once.
            if (steps.Count > 0 && steps.Peek()())
            {
                steps.Dequeue();
            }
        };
        form.Shown += (_, _) => timer.Start();
        Application.Run(form);
        Console.WriteLine(form.ExitCode);
        return 0;
    }

    private static IEnumerable<Func<bool>> Script(Form form, string[] args)
    {
        switch (args[0])
        {
            case "install":
                // install DIR: agree, Next, type the folder, untick the Start Menu shortcut, Install, Finish.
                yield return () => Tick(form, "I agree", true);
                yield return () => Click(form, "Next");
                yield return () => Type(form, args[1]);
                yield return () => Tick(form, "Create Start Menu shortcut", false);
                // The close box right after Install is refused: the install runs on to Finish.
                yield return () => Click(form, "Install") && CloseMidway(form);
                yield return () => Click(form, "Finish");
                break;
            case "repair":
                yield return () => Click(form, "Repair");
                yield return () => Click(form, "Finish");
                break;
            case "cancel":
                yield return () => Click(form, "Cancel");
                break;
        }
    }

    private static bool Click(Control root, string text)
    {
        var button = Find<Button>(root, text);
        if (button == null || !button.Enabled)
        {
            return false;
        }

        button.PerformClick();
        return true;
    }

    private static bool CloseMidway(Form form)
    {
        form.Close();
        return true;
    }

    private static bool Tick(Control root, string text, bool value)
    {
        var check = Find<CheckBox>(root, text);
        if (check == null)
        {
            return false;
        }

        check.Checked = value;
        return true;
    }

    private static bool Type(Control root, string text)
    {
        var box = Find<TextBox>(root, null);
        if (box == null)
        {
            return false;
        }

        box.Text = text;
        return true;
    }

    private static T? Find<T>(Control root, string? text) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T match && match.Visible && (text == null || match.Text.StartsWith(text, StringComparison.Ordinal)))
            {
                return match;
            }

            if (child.Visible && Find<T>(child, text) is T found)
            {
                return found;
            }
        }

        return null;
    }
}
