using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The studio as the build leaves it, beside the licence gate. The tests' own folder holds no App folder.
public class StudioTests
{
    private static readonly string BuildFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));

    private static MethodInfo Studio(string type, string method)
    {
        return Assembly.LoadFrom(Path.Combine(BuildFolder, "Quick Questions Studio.exe")).GetType(type, true)
            .GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    }

    // Runs the action on an STA thread and returns the text of each message box that it shows,
    // closing each. Mono's message box keeps its text in UIAMessage.
    private static List<string> MessageBoxes(ThreadStart action)
    {
        List<string> shown = new List<string>();
        Thread thread = new Thread(action);
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (!thread.Join(100))
        {
            Assert.True(DateTime.UtcNow < deadline, "The studio did not return.");
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (form.GetType().Name != "MessageBoxForm" || !form.IsHandleCreated) continue;
                shown.Add((string)form.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                form.Invoke(new MethodInvoker(form.Close));
            }
        }
        return shown;
    }

    [Fact]
    public void MissingAppScriptIsReportedWithItsPath()
    {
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
            Task<string> errors = studio.StandardError.ReadToEndAsync();
            bool exited = studio.WaitForExit(30000);
            if (!exited) studio.Kill();
            Assert.True(exited, "The studio showed a dialog.");
            Assert.Equal(new[] {
                "PowerShell stand-in, not run: function global:Start-Process { …",
                "PowerShell stand-in, not run: Set-Location -LiteralPath '" + appDir + "'; . '" + Path.Combine(appDir, "QuickQuestionsStudio.ps1") + "'"
            }, errors.Result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
