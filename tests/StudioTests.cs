using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The studio as the build leaves it, beside the licence gate. The tests' own folder holds no App folder.
public class StudioTests
{
    /// <summary>
    /// Four levels up from the test output folder, then bin.
    /// </summary>
    private static readonly string BuildFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));

    private static MethodInfo Studio(string type, string method)
    {
        // Throws if the type is missing; the method may be public or not but must be static.
        return Assembly.LoadFrom(Path.Combine(BuildFolder, "Quick Questions Studio.exe")).GetType(type, true)
            .GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    }

    // Runs the action on an STA thread and returns the text of each message box that it shows,
    // closing each. Mono's message box keeps its text in UIAMessage.
    private static List<string> MessageBoxes(ThreadStart action)
    {
        List<string> shown = new List<string>();
        Thread thread = new Thread(action);
        // Message boxes need a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 100 milliseconds until the action returns, failing after 30 seconds so a box
        // that is never caught cannot hang the run.
        while (!thread.Join(100))
        {
            Assert.True(DateTime.UtcNow < deadline, "The studio did not return.");
            // ToArray takes a snapshot, because closing a form changes Application.OpenForms
            // during enumeration.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Invoke needs a window handle, so a box still being created is left for the next
                // poll.
                if (form.GetType().Name != "MessageBoxForm" || !form.IsHandleCreated) continue;
                shown.Add((string)form.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                // Closes the box on the thread that owns it, which lets the blocked call return.
                form.Invoke(new MethodInvoker(form.Close));
            }
        }
        return shown;
    }

    [Fact]
    public void MissingAppScriptIsReportedWithItsPath()
    {
        // Main runs inside the test process, so it looks in the test output folder and reports
        // that path.
        string expected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App", "QuickQuestionsStudio.ps1");
        List<string> shown = MessageBoxes(delegate { Studio("Program", "Main").Invoke(null, new object[] { new string[0] }); });
        Assert.Equal(new[] { "Quick Questions Studio could not find its protected application files.\r\n\r\n" + expected }, shown);
    }

    [Fact]
    public void StartHandsTheEngineTheBootstrapThenTheAppScriptAndShowsNoDialog()
    {
        string appDir = Path.Combine(BuildFolder, "App");
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(BuildFolder, "Quick Questions Studio.exe"));
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        using (Process studio = Process.Start(start))
        {
            // Reading asynchronously before waiting keeps a full pipe from stopping the studio
            // before it exits.
            Task<string> errors = studio.StandardError.ReadToEndAsync();
            bool exited = studio.WaitForExit(30000);
            if (!exited) studio.Kill();
            // An open message box would keep the studio running past the wait.
            Assert.True(exited, "The studio showed a dialog.");
            Assert.Equal(new[] {
                "PowerShell stand-in, not run: function global:Start-Process { …",
                "PowerShell stand-in, not run: Set-Location -LiteralPath '" + appDir + "'; . '" + Path.Combine(appDir, "QuickQuestionsStudio.ps1") + "'"
            }, errors.Result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    [Fact]
    public void MissingToolIsReportedAndNotStarted()
    {
        string tool = Path.Combine(Path.GetTempPath(), "no-such-tool", "Tool.ps1");
        List<string> shown = MessageBoxes(delegate { Studio("QuickQuestionsStudioHostBridge", "LaunchScript").Invoke(null, new object[] { tool, new string[0] }); });
        Assert.Equal(new[] { "Quick Questions Studio could not find the requested tool.\r\n\r\n" + tool }, shown);
    }

    [Fact]
    public void ToolRunsFromItsOwnFolderWithTheBootstrapInstalledAndItsArguments()
    {
        // The apostrophe and space in the folder name exercise the quoting.
        string folder = Path.Combine(Path.GetTempPath(), "quick questions tool's folder");
        string tool = Path.Combine(folder, "Tool.ps1");
        Directory.CreateDirectory(folder);
        File.WriteAllText(tool, "");
        StringWriter captured = new StringWriter();
        TextWriter previous = Console.Error;
        Console.SetError(captured);
        string[] lines;
        try
        {
            Studio("QuickQuestionsStudioHostBridge", "LaunchScript").Invoke(null, new object[] { tool, new[] { "-Name", "O'Brien", "two words" } });
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            do
            {
                Thread.Sleep(100);
                lines = captured.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            } while (lines.Length < 2 && DateTime.UtcNow < deadline);
        }
        finally
        {
            Console.SetError(previous);
        }
        // PowerShell single-quoted strings escape an apostrophe by doubling it.
        string quoted = folder.Replace("'", "''");
        // -Name stays bare while O'Brien and two words are single-quoted, the first with its
        // apostrophe doubled.
        Assert.Equal(new[] {
            "PowerShell stand-in, not run: function global:Start-Process { …",
            "PowerShell stand-in, not run: Set-Location -LiteralPath '" + quoted + "'; . '" + Path.Combine(quoted, "Tool.ps1") + "' -Name 'O''Brien' 'two words'"
        }, lines);
    }

    [Fact]
    public void ErrorsAreShownInOneMessageLessTheFiveLayoutWarnings()
    {
        // The Location message carries an extra sentence and still counts as a layout warning.
        string[] layout = {
            "The property 'Location' cannot be found on this object. Verify that the property exists and can be set.",
            "The property 'Size' cannot be found on this object.",
            "The property 'Text' cannot be found on this object.",
            "The property 'ForeColor' cannot be found on this object.",
            "The property 'TextAlign' cannot be found on this object."
        };
        // Items is not among the five layout properties, so its message is still reported.
        string[] others = { "The property 'Items' cannot be found on this object.", "Attempted to divide by zero." };
        MethodInfo show = Studio("Program", "ShowSignificantErrors");

        // The engines never run; records are added straight to their error streams.
        PowerShell onlyLayout = PowerShell.Create();
        PowerShell mixed = PowerShell.Create();
        foreach (string message in layout)
        {
            onlyLayout.Streams.Error.Add(new ErrorRecord(new Exception(message), "", ErrorCategory.NotSpecified, null));
            mixed.Streams.Error.Add(new ErrorRecord(new Exception(message), "", ErrorCategory.NotSpecified, null));
        }
        foreach (string message in others)
        {
            mixed.Streams.Error.Add(new ErrorRecord(new Exception(message), "", ErrorCategory.NotSpecified, null));
        }

        Assert.Empty(MessageBoxes(delegate { show.Invoke(null, new object[] { onlyLayout }); }));
        // The other errors share one box, one per line, after the heading and a blank line.
        Assert.Equal(new[] { "Quick Questions Studio reported an error while running.\r\n\r\n" + string.Join("\r\n", others) },
            MessageBoxes(delegate { show.Invoke(null, new object[] { mixed }); }));
    }
}
