using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

public static class QuickQuestionsStudioHostBridge
{
    private static string EscapePs(string value)
    {
        return CodeGeneration.EscapeSingleQuotedStringContent(value ?? "");
    }

    /// <summary>
    /// Called from the Start-Process override with the arguments that followed the script's path.
    /// It returns at once, so the calling script does not wait for the tool.
    /// </summary>
    public static void LaunchScript(string scriptPath, string[] arguments)
    {
        // A missing tool is reported on the caller's thread, and no thread is started.
        if (string.IsNullOrWhiteSpace(scriptPath) || !File.Exists(scriptPath))
        {
            MessageBox.Show("Quick Questions Studio could not find the requested tool.\r\n\r\n" + scriptPath,
                "Quick Questions Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Each tool gets its own thread and runspace, so its forms and variables stay separate
        // from the caller's session.
        Thread t = new Thread(delegate()
        {
            try
            {
                string dir = Path.GetDirectoryName(scriptPath);

                InitialSessionState iss = InitialSessionState.CreateDefault();
                iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;

                using (Runspace rs = RunspaceFactory.CreateRunspace(iss))
                {
                    rs.ApartmentState = ApartmentState.STA;
                    rs.ThreadOptions = PSThreadOptions.UseCurrentThread;
                    rs.Open();

                    // DefaultRunspace is per thread. Setting it here affects only this tool's
                    // thread.
                    Runspace previous = Runspace.DefaultRunspace;
                    Runspace.DefaultRunspace = rs;
                    try
                    {
                        using (PowerShell ps = PowerShell.Create())
                        {
                            ps.Runspace = rs;

                            // Reinstall the same hidden-tool launch behaviour in every child tool runspace.
                            ps.AddScript(Program.GetBootstrapScript(), false);
                            ps.Invoke();
                            ps.Commands.Clear();
                            ps.Streams.Error.Clear();

                            // The location is set to the tool's own folder, not App, so a tool's
                            // relative paths resolve beside its script.
                            string script = "Set-Location -LiteralPath '" + EscapePs(dir) + "'; . '" + EscapePs(scriptPath) + "'";
                            // As with powershell -File, an argument such as -Name names a parameter;
                            // every other argument is passed as a literal string.
                            foreach (string argument in arguments)
                            {
                                script += Regex.IsMatch(argument, @"^-[A-Za-z_][\w-]*$") ? " " + argument : " '" + EscapePs(argument) + "'";
                            }
                            ps.AddScript(script, false);
                            ps.Invoke();
                            Program.ShowSignificantErrors(ps);
                        }
                    }
                    finally
                    {
                        Runspace.DefaultRunspace = previous;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported from the tool thread itself. Nothing propagates back to
                // the launching script.
                MessageBox.Show("Quick Questions Studio could not open a tool.\r\n\r\n" + ex.Message,
                    "Quick Questions Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        });

        // As a foreground thread, it keeps the process alive after the main toolkit window closes
        // until every open tool finishes.
        t.IsBackground = false;
        // Must be set before Start. Windows Forms dialogs and clipboard calls need an STA thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();

        // Do not join this thread. The child tool and mothership continue independently.
    }
}
