/*
 * Runs a PowerShell WinForms script inside this process instead of through an external
 * powershell.exe. Main finds App\QuickQuestionsStudio.ps1 under the executable's folder and opens
 * a runspace on the current STA thread with execution policy bypassed. It then runs the
 * Start-Process override from GetBootstrapScript and dot-sources the script. The override sends
 * `-File` tool launches to QuickQuestionsStudioHostBridge.LaunchScript, which repeats the same
 * setup on its own thread. ShowSignificantErrors filters and reports the error stream once a
 * script returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Returns source for a global Start-Process function, which Main and LaunchScript run before
    /// any script. For example, the arguments `-NoProfile -File 'C:\t\a.ps1' -Name x` join into one
    /// string; the regex captures `C:\t\a.ps1`; the remainder yields toolArgs `-Name`, `x`.
    /// </summary>
    public static string GetBootstrapScript()
    {
        // The override shadows the built-in cmdlet for this runspace only. A PowerShell launch
        // with an existing -File target runs in-process through the bridge, with the arguments
        // that follow the target. Other PowerShell launches stay external but hidden. Anything else
        // is passed through unchanged except for -NoNewWindow, which is dropped.
        return @"
function global:Start-Process {
    [CmdletBinding()]
    param(
        [Parameter(Position=0, Mandatory=$true)]
        [string] $FilePath,

        [Parameter(Position=1)]
        [object[]] $ArgumentList,

        [string] $WorkingDirectory,
        [System.Diagnostics.ProcessWindowStyle] $WindowStyle,
        [switch] $PassThru,
        [switch] $Wait,
        [switch] $NoNewWindow,
        [pscredential] $Credential,
        [string] $Verb,
        [switch] $UseNewEnvironment
    )

    $leaf = [IO.Path]::GetFileName($FilePath)

    if ($leaf -match '^(?i:powershell(?:\.exe)?|pwsh(?:\.exe)?)$') {
        $flat = @()
        if ($ArgumentList) { $flat += $ArgumentList }
        $joined = ($flat | ForEach-Object { '' + $_ }) -join ' '

        $m = [regex]::Match(
            $joined,
            '(?is)(?:^|\s)-File\s+(?:""([^""]+)""|''([^'']+)''|([^\s]+))'
        )

        if ($m.Success) {
            $target = @(
                $m.Groups[1].Value,
                $m.Groups[2].Value,
                $m.Groups[3].Value
            ) | Where-Object { -not [string]::IsNullOrWhiteSpace($_) } | Select-Object -First 1

            if ($target -and (Test-Path -LiteralPath $target)) {
                # The script's own arguments follow its path, quoted as the path may be.
                $rest = $joined.Substring($m.Index + $m.Length)
                $toolArgs = @([regex]::Matches($rest, '""([^""]*)""|''([^'']*)''|(\S+)') | ForEach-Object { $_.Groups[1].Value + $_.Groups[2].Value + $_.Groups[3].Value })
                [QuickQuestionsStudioHostBridge]::LaunchScript($target, $toolArgs)
                return
            }
        }

        # Safety fallback for any unusual PowerShell command that is not a -File tool launch.
        # It remains external, but its console is forced hidden.
        $invoke = @{
            FilePath = $FilePath
            WindowStyle = [System.Diagnostics.ProcessWindowStyle]::Hidden
        }
        if ($ArgumentList) {
            $argsList = @($ArgumentList)
            $hasWindowStyle = $false
            for ($i = 0; $i -lt $argsList.Count; $i++) {
                if (('' + $argsList[$i]) -match '^(?i:-WindowStyle|-w)$') {
                    $hasWindowStyle = $true
                    break
                }
            }
            if (-not $hasWindowStyle) {
                $argsList = @('-WindowStyle','Hidden') + $argsList
            }
            $invoke.ArgumentList = $argsList
        }
        if ($WorkingDirectory) { $invoke.WorkingDirectory = $WorkingDirectory }
        if ($PassThru) { $invoke.PassThru = $true }
        if ($Wait) { $invoke.Wait = $true }

        return Microsoft.PowerShell.Management\Start-Process @invoke
    }

    # Non-PowerShell launches retain their original behaviour.
    $normal = @{}
    foreach ($k in $PSBoundParameters.Keys) {
        if ($k -ne 'NoNewWindow') { $normal[$k] = $PSBoundParameters[$k] }
    }
    Microsoft.PowerShell.Management\Start-Process @normal
}
";
    }

    /// <summary>
    /// Reads only the errors collected by this PowerShell object, so callers clear the bootstrap's
    /// errors first. Errors are skipped when they begin with one of five property-not-found
    /// messages, compared case-insensitively. If every error is skipped, no box appears even though
    /// HadErrors was true.
    /// </summary>
    public static void ShowSignificantErrors(PowerShell ps)
    {
        if (!ps.HadErrors)
        {
            return;
        }

        string[] messages = ps.Streams.Error
            .Select(e => e.ToString())
            .Where(m => !m.StartsWith("The property 'Location' cannot be found on this object.", StringComparison.OrdinalIgnoreCase)
                     && !m.StartsWith("The property 'Size' cannot be found on this object.", StringComparison.OrdinalIgnoreCase)
                     && !m.StartsWith("The property 'Text' cannot be found on this object.", StringComparison.OrdinalIgnoreCase)
                     && !m.StartsWith("The property 'ForeColor' cannot be found on this object.", StringComparison.OrdinalIgnoreCase)
                     && !m.StartsWith("The property 'TextAlign' cannot be found on this object.", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (messages.Length > 0)
        {
            MessageBox.Show("Quick Questions Studio reported an error while running.\r\n\r\n" + String.Join("\r\n", messages),
                "Quick Questions Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// WinForms needs an STA thread, and the runspace below reuses this thread, so the script's
    /// forms run here.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The base directory is the executable's folder rather than the current directory, so a
        // launch from elsewhere still finds App.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string appDir = Path.Combine(root, "App");
        string shellPath = Path.Combine(appDir, "QuickQuestionsStudio.ps1");

        try
        {
            if (!File.Exists(shellPath))
            {
                MessageBox.Show("Quick Questions Studio could not find its protected application files.\r\n\r\n" + shellPath,
                    "Quick Questions Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Aligns the .NET current directory with the PowerShell location set later, since .NET
            // file calls do not follow Set-Location.
            Environment.CurrentDirectory = appDir;
            // As a process-level variable, it is inherited by child processes, including any
            // powershell.exe launched through the override's hidden fallback.
            Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", "Bypass", EnvironmentVariableTarget.Process);

            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;

            using (Runspace rs = RunspaceFactory.CreateRunspace(iss))
            {
                rs.ApartmentState = ApartmentState.STA;
                // With UseCurrentThread, Invoke runs the script synchronously on this STA thread
                // instead of on a runspace-owned thread.
                rs.ThreadOptions = PSThreadOptions.UseCurrentThread;
                rs.Open();
                Runspace previous = Runspace.DefaultRunspace;
                // Gives script blocks that run as .NET delegates, such as form event handlers, a
                // runspace on this thread. The finally block restores the previous value.
                Runspace.DefaultRunspace = rs;

                try
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = rs;
                        ps.AddScript(GetBootstrapScript(), false);
                        ps.Invoke();
                        // Without clearing, the next AddScript would append to the bootstrap
                        // pipeline and run it again. Bootstrap errors would also be reported as
                        // the main script's.
                        ps.Commands.Clear();
                        ps.Streams.Error.Clear();

                        // Doubles single quotes, so a path such as `O'Brien` stays intact inside
                        // the single-quoted literals built below.
                        string escapedPath = CodeGeneration.EscapeSingleQuotedStringContent(shellPath);
                        string escapedDir = CodeGeneration.EscapeSingleQuotedStringContent(appDir);
                        // Dot-sourcing runs the script in the current scope, where the override is
                        // already defined.
                        ps.AddScript("Set-Location -LiteralPath '" + escapedDir + "'; . '" + escapedPath + "'", false);
                        // Blocks until the script finishes, and only then are its errors checked.
                        ps.Invoke();
                        ShowSignificantErrors(ps);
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
            // Covers exceptions from runspace setup or from Invoke; non-terminating script errors
            // are left to ShowSignificantErrors.
            MessageBox.Show("Quick Questions Studio could not start.\r\n\r\n" + ex.Message,
                "Quick Questions Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
