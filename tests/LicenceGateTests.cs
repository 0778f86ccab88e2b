using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the process environment and the standard error stream.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The licence gate's rules, reached by reflection on the built gate. Each test starts from an
// empty licence key, so none depends on what an earlier test or run left in the registry.
public class LicenceGateTests
{
    private const string RegPath = @"Software\Quick Questions Studio\Licence";

    public LicenceGateTests()
    {
        // Passing false makes the delete do nothing when the key does not exist yet.
        Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
    }

    private static object Call(string method, params object[] args)
    {
        MethodInfo info = Type.GetType("LicenceGate, LicenceGate", true).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            return info.Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            // Unwraps reflection's wrapper so the gate's own exception reaches the caller;
            // Assert.Throws<Exception> matches the exact type and would reject a
            // TargetInvocationException.
            throw ex.InnerException;
        }
    }

    private static void Store(string name, string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            key.SetValue(name, value);
        }
    }

    [Fact]
    public void FirstStartRecordsTheTrialThatLaterStartsReadBack()
    {
        // The second call must return the recorded time, not a fresh one.
        DateTime first = (DateTime)Call("FirstRun");
        Assert.Equal(first, (DateTime)Call("FirstRun"));
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(11, false)]
    public void ClockSetBackMoreThanTenMinutesIsCaught(int minutesBehindLastStart, bool valid)
    {
        // Records a last start that many minutes in the future, so the clock is that far behind
        // it: 5 minutes passes, 11 fails.
        Store("LastSeen", (string)Call("Protect", DateTime.UtcNow.AddMinutes(minutesBehindLastStart).ToString("O")));
        Assert.Equal(valid, (bool)Call("ClockLooksValid"));
    }

    [Fact]
    public void NoOrUnreadableLicenceLeavesTheTypeEmpty()
    {
        Assert.Equal("", Call("LicenceType"));
        // Plain Base64 that did not go through Protect counts as unreadable.
        Store("Licence", Convert.ToBase64String(Encoding.UTF8.GetBytes("LIFETIME")));
        Assert.Equal("", Call("LicenceType"));
    }

    // Points activation at a port on this machine where nothing listens, and returns it.
    private static int PointActivationAtAFreePort()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves it closed.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("QQS_ACTIVATION_URL", "http://127.0.0.1:" + port + "/");
        return port;
    }

    private static string ActivationFailure(string code)
    {
        return Assert.Throws<Exception>(() => Call("ActivateOnline", code)).Message;
    }

    [Fact]
    public void RefusedCodeGivesTheServiceMessage()
    {
        int port = PointActivationAtAFreePort();
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivationServer.exe"), port.ToString());
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        using (Process service = Process.Start(start))
        {
            try
            {
                // The stand-in says so once it listens.
                service.StandardOutput.ReadLine();
                Assert.Equal("Activation code ABC-123 was not recognised.", ActivationFailure(" abc-123 "));
                Assert.Equal("", Call("RawLicenceType"));
            }
            finally
            {
                service.Kill();
            }
        }
    }

    [Fact]
    public void EmptyCodeAsksForTheCodeWithoutARequest()
    {
        PointActivationAtAFreePort();
        // A request to the closed port would give the unavailable message, so this message shows
        // none was sent.
        Assert.Equal("Enter the activation code from the website.", ActivationFailure("  "));
    }

    [Fact]
    public void NoServiceIsReportedAsUnavailable()
    {
        PointActivationAtAFreePort();
        Assert.Equal("The activation service is unavailable. Please check your internet connection and try again.", ActivationFailure("ABC-123"));
        Assert.Equal("", Call("RawLicenceType"));
    }
}
