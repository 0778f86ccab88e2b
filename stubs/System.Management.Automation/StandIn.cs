// Stand-in for Windows PowerShell's engine (System.Management.Automation 5.1), which does not run
// on Mono and which no served package replaces there. It runs no PowerShell: it holds only the
// members that the studio calls, and each Invoke writes one line to standard error naming the
// script it was handed, then returns.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace Microsoft.PowerShell
{
    /// <summary>
    /// Only Bypass is defined, so it has the value 0 here, whereas the engine's enum has more
    /// members and gives Bypass the value 4.
    /// </summary>
    public enum ExecutionPolicy { Bypass }
}

namespace System.Management.Automation
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public enum ErrorCategory { NotSpecified }

    public class ErrorRecord
    {
        private readonly Exception exception;

        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            this.exception = exception;
        }

        public override string ToString()
        {
            return exception.Message;
        }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public sealed class PSDataStreams
    {
        private readonly PSDataCollection<ErrorRecord> error = new PSDataCollection<ErrorRecord>();

        public PSDataCollection<ErrorRecord> Error { get { return error; } }
    }

    public sealed class PSCommand
    {
        internal readonly List<string> Scripts = new List<string>();

        public void Clear()
        {
            Scripts.Clear();
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly PSCommand commands = new PSCommand();
        private readonly PSDataStreams streams = new PSDataStreams();

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PSCommand Commands { get { return commands; } }

        public PSDataStreams Streams { get { return streams; } }

        public bool HadErrors { get { return streams.Error.Count > 0; } }

        public PowerShell AddScript(string script, bool useLocalScope)
        {
            commands.Scripts.Add(script);
            return this;
        }

        // Names each script by its first line; a longer script is marked with an ellipsis.
        public void Invoke()
        {
            // Unlike the engine, no script runs and no error is recorded, so HadErrors stays
            // false; the engine's Invoke also returns the output collection rather than void.
            foreach (string script in commands.Scripts)
            {
                string[] lines = script.Trim().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string name = lines.Length == 0 ? "" : lines[0] + (lines.Length > 1 ? " …" : "");
                Console.Error.WriteLine("PowerShell stand-in, not run: " + name);
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public sealed class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            // The session state argument is ignored here, while the engine builds the runspace
            // from it, including its execution policy.
            return new Runspace();
        }
    }

    public sealed class Runspace : IDisposable
    {
        [ThreadStatic]
        private static Runspace defaultRunspace;

        internal Runspace()
        {
        }

        // Per thread, as in the engine.
        public static Runspace DefaultRunspace
        {
            get { return defaultRunspace; }
            set { defaultRunspace = value; }
        }

        public ApartmentState ApartmentState { get; set; }

        public PSThreadOptions ThreadOptions { get; set; }

        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        // PowerShell reads the typographic single quotes as quotes too, so each is doubled.
        public static string EscapeSingleQuotedStringContent(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B') sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
