/*
 * Decides at start-up whether the user may open Quick Questions Studio, and shows the matching
 * window. Main reads the stored licence tier first: a recognised tier goes straight to the
 * licensed window. Otherwise it reads or records the first-run time, checks the clock against the
 * last time it saw, and shows either the trial window or the trial-ended window. Each window can
 * open the activation dialog, which posts the code and a hashed machine ID to the activation
 * service and, on approval, saves the tier under the current user's registry key. The tier and the
 * trial timestamps are stored as DPAPI current-user blobs, with SHA-256 entropy built from machine
 * and user strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Net;
using System.Windows.Forms;
using System.Drawing;

// Quick Questions Studio — Licence Gate
internal static class LicenceGate
{
    private const string Product = "Quick Questions Studio";
    /// <summary>
    /// Every registry reader and writer here opens this path under HKEY_CURRENT_USER with
    /// CreateSubKey, so the key is created on first use instead of failing when absent.
    /// </summary>
    private const string RegPath = @"Software\Quick Questions Studio\Licence";
    /// <summary>
    /// Main uses this for the countdown, but the trial dialog texts write "7-day" themselves, so
    /// changing it means changing those strings as well.
    /// </summary>
    private const int TrialDays = 7;
    private const string MonthlyPrice = "£3.99 per month";
    private const string LifetimePrice = "£49.99";
    private const string PurchaseUrl = "https://elvinix.co.uk/#quick-questions-studio";
    // QQS_ACTIVATION_URL points activation at another service, such as the stand-in on this machine.
    private static string ActivationUrl { get { return Environment.GetEnvironmentVariable("QQS_ACTIVATION_URL") ?? "https://elvinix.co.uk/qqs-activate.php"; } }

    /// <summary>
    /// Seed for the trial values' entropy. It includes the full OS version string, so a Windows
    /// update changes it; the later attempts in Unprotect exist for values written before such a
    /// change.
    /// </summary>
    private static string MachineSeed()
    {
        return Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString + "|QQS-L1";
    }

    /// <summary>
    /// Used only by MachineId. The suffix differs from MachineSeed's, so the ID sent to the service
    /// is not the same hash as the local entropy.
    /// </summary>
    private static string ActivationMachineSeed()
    {
        return Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString + "|QQS-WEB-123";
    }

    /// <summary>
    /// A 32-byte SHA-256 of MachineSeed. Protect uses it for TrialState and LastSeen, and Unprotect
    /// uses it for its second attempt.
    /// </summary>
    private static byte[] Entropy()
    {
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(MachineSeed()));
        }
    }

    // Licence values are protected with entropy built from the machine and the current
    // Windows user only, so it does not change with the Windows build number.
    private static byte[] StableLicenceEntropy()
    {
        string seed = Environment.MachineName + "|" + Environment.UserName + "|QQS-LICENCE-STABLE-V2";
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
        }
    }

    /// <summary>
    /// Used only by SaveLicence for the "Licence" value. Unprotect tries this entropy first, so
    /// licence values decode even after the OS version changes.
    /// </summary>
    private static string ProtectLicence(string value)
    {
        byte[] plain = Encoding.UTF8.GetBytes(value);
        byte[] protectedData = ProtectedData.Protect(plain, StableLicenceEntropy(), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    /// <summary>
    /// Protects the trial timestamps, TrialState and LastSeen, with the OS-version-dependent
    /// entropy.
    /// </summary>
    private static string Protect(string value)
    {
        byte[] plain = Encoding.UTF8.GetBytes(value);
        byte[] protectedData = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    /// <summary>
    /// Same seed layout as MachineSeed, with the given version string in place of the current one.
    /// The layout must stay exactly in step with MachineSeed, suffix included, or the rebuilt
    /// entropy will not match the stored blobs.
    /// </summary>
    private static byte[] EntropyForOsVersion(string osVersion)
    {
        string seed = Environment.MachineName + "|" + Environment.UserName + "|" + osVersion + "|QQS-L1";
        SHA256 sha = SHA256.Create();
        try
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
        }
        finally
        {
            if (sha != null) ((IDisposable)sha).Dispose();
        }
    }

    /// <summary>
    /// Decodes Base64 before any attempt, so malformed text throws FormatException straight away.
    /// It then tries the stable entropy, then the machine-seed entropy, then the rebuilt version
    /// seeds, and returns the first that decrypts. Every caller wraps this call in a catch-all and
    /// treats a failure as "no value".
    /// </summary>
    private static string Unprotect(string value)
    {
        byte[] protectedData = Convert.FromBase64String(value);

        // Stable format: current Windows sign-in user.
        try
        {
            byte[] v2 = ProtectedData.Unprotect(protectedData, StableLicenceEntropy(), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(v2);
        }
        catch (CryptographicException)
        {
        }

        // Values protected with the machine seed entropy.
        try
        {
            byte[] v1 = ProtectedData.Unprotect(protectedData, Entropy(), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(v1);
        }
        catch (CryptographicException)
        {
            // Recovery path: try the current build plus known build snapshots, so values
            // written under an earlier Windows version can still be read.
            try
            {
                // Any failure in this block, such as a registry read error, is swallowed by the
                // empty catch below, so the method still ends by rethrowing the machine-seed
                // failure.
                RegistryKey nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                try
                {
                    if (nt != null)
                    {
                        object cb = nt.GetValue("CurrentBuildNumber");
                        // Some Windows installs expose only one of these two value names, so the
                        // second is read when the first is absent.
                        if (cb == null) cb = nt.GetValue("CurrentBuild");
                        string build = cb == null ? "" : cb.ToString();
                        if (!string.IsNullOrWhiteSpace(build))
                        {
                            // The first candidate rebuilds the version string from the registry
                            // build number; for example build "19045" gives "Microsoft Windows NT
                            // 10.0.19045.0". The other two are fixed strings tried in order after
                            // it.
                            string[] candidates = new string[] {
                                "Microsoft Windows NT 10.0." + build + ".0",
                                "Microsoft Windows NT 6.2.9200.0",
                                "Microsoft Windows NT 6.3.9600.0"
                            };
                            foreach (string candidate in candidates)
                            {
                                try
                                {
                                    byte[] legacy = ProtectedData.Unprotect(protectedData, EntropyForOsVersion(candidate), DataProtectionScope.CurrentUser);
                                    return Encoding.UTF8.GetString(legacy);
                                }
                                catch (CryptographicException)
                                {
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (nt != null) ((IDisposable)nt).Dispose();
                }
            }
            catch
            {
            }

            // Rethrows the CryptographicException from the machine-seed attempt, with its stack
            // trace, once every recovery candidate has failed.
            throw;
        }
    }

    // SHA-256 of the activation machine seed.
    private static string MachineId()
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ActivationMachineSeed()));
            // Upper-case hex, two characters per byte, so the 32-byte hash becomes a 64-character
            // ID.
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Returns the stored trial start when TrialState exists and decodes. If the value is missing,
    /// cannot be decrypted or does not parse as a date, the current time is written as both
    /// TrialState and LastSeen, and the trial counts from now.
    /// </summary>
    private static DateTime FirstRun()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            object existing = key.GetValue("TrialState");
            if (existing != null)
            {
                // The value was written in round-trip "O" format with a Z suffix. Parse returns it
                // as local time, and ToUniversalTime turns it back into the original UTC instant.
                try { return DateTime.Parse(Unprotect(existing.ToString())).ToUniversalTime(); } catch {}
            }
            DateTime now = DateTime.UtcNow;
            key.SetValue("TrialState", Protect(now.ToString("O")));
            key.SetValue("LastSeen", Protect(now.ToString("O")));
            return now;
        }
    }

    /// <summary>
    /// Returns false only when the current time is more than ten minutes earlier than the stored
    /// LastSeen. For example, with LastSeen at 12:00, 11:49 fails and 11:51 passes. A false result
    /// returns before LastSeen is rewritten, so the stored high-water mark is kept.
    /// </summary>
    private static bool ClockLooksValid()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            object high = key.GetValue("LastSeen");
            DateTime now = DateTime.UtcNow;
            if (high != null)
            {
                try
                {
                    DateTime seen = DateTime.Parse(Unprotect(high.ToString())).ToUniversalTime();
                    if (now < seen.AddMinutes(-10)) return false;
                }
                catch {}
            }
            // Moves the high-water mark to now on each passing check. Main calls FirstRun first,
            // so on the first run this compares against the value FirstRun has just written.
            key.SetValue("LastSeen", Protect(now.ToString("O")));
            return true;
        }
    }

    /// <summary>
    /// Returns "" both when no licence is stored and when the stored value cannot be decrypted, so
    /// callers see a damaged value as "unlicensed".
    /// </summary>
    private static string RawLicenceType()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            object value = key.GetValue("Licence");
            if (value == null) return "";
            try { return Unprotect(value.ToString()); } catch { return ""; }
        }
    }

    /// <summary>
    /// The expiry is stored as plain text, not DPAPI-protected. Null means either no expiry is
    /// stored or it does not parse.
    /// </summary>
    private static DateTime? EntitlementExpiry()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            object value = key.GetValue("EntitlementExpiresAt");
            if (value == null) return null;
            DateTime expiry;
            if (DateTime.TryParse(value.ToString(), out expiry)) return expiry.ToUniversalTime();
            return null;
        }
    }

    /// <summary>
    /// Only MONTHLY-TEST can lapse here: it becomes "" once the stored expiry is reached. With no
    /// parsable expiry it stays valid. Every other tier is returned unchanged.
    /// </summary>
    private static string LicenceType()
    {
        string raw = RawLicenceType();
        if (raw == "MONTHLY-TEST")
        {
            DateTime? expiry = EntitlementExpiry();
            if (expiry.HasValue && DateTime.UtcNow >= expiry.Value) return "";
        }
        return raw;
    }

    /// <summary>
    /// Only the tier is encrypted; the source, reference, activation time and expiry are stored as
    /// plain strings.
    /// </summary>
    private static void SaveLicence(string type, string activationSource, string reference, string expiresAt)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            key.SetValue("Licence", ProtectLicence(type));
            key.SetValue("LicenceFormat", "DPAPI-CURRENTUSER-STABLE-V2");
            key.SetValue("ActivationSource", activationSource ?? "");
            key.SetValue("WebsiteOrderReference", reference ?? "");
            key.SetValue("ActivatedUtc", DateTime.UtcNow.ToString("O"));
            // Deleting when no expiry is given stops an expiry left by an earlier activation from
            // applying to the new tier. The false argument keeps DeleteValue from throwing when
            // the value is absent.
            if (!string.IsNullOrWhiteSpace(expiresAt)) key.SetValue("EntitlementExpiresAt", expiresAt);
            else key.DeleteValue("EntitlementExpiresAt", false);
        }
    }

    // Small dependency-free JSON field readers for the fixed website response.
    private static string JsonString(string json, string name)
    {
        // Takes the first "name": "…" pair anywhere in the text, in any case and at any nesting
        // level. The capture allows backslash-escaped characters, so {"message":"Code \"X\" used"}
        // yields Code "X" used. A missing field, or one whose value is not a string, gives "".
        Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
        if (!m.Success) return "";
        string v = m.Groups[1].Value;
        return v.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\/", "/")
            .Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");
    }

    private static bool JsonBool(string json, string name)
    {
        // Matches only a bare true or false. A quoted "true" has a quote before the value, so it
        // does not match and the result is false, as it is for a missing field.
        Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
        return m.Success && string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    // Verifies the activation code on the website, sending the code and the hashed
    // machine ID; the website returns the licence tier.
    private static string ActivateOnline(string activationCode)
    {
        // Trimmed and upper-cased before sending; for example " abc-12 " is sent as "ABC-12".
        // Empty input is rejected here, before any network call.
        string code = (activationCode ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0) throw new Exception("Enter the activation code from the website.");

        // Backslashes are escaped before quotes so that the quote escapes are not themselves
        // doubled, which keeps the request body valid JSON.
        string requestJson = "{\"activationCode\":\"" + code.Replace("\\", "\\\\").Replace("\"", "\\\"") +
            "\",\"machineId\":\"" + MachineId() + "\"}";
        byte[] payload = Encoding.UTF8.GetBytes(requestJson);

        // The OR adds TLS 1.2 to whatever protocols are already enabled rather than replacing
        // them. The setting applies to the whole process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ActivationUrl);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Accept = "application/json";
        // Thirty-second limits apply both to connecting and to reading and writing the streams.
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.ContentLength = payload.Length;

        string responseBody;
        try
        {
            // The connection is made here, so a service that can't be reached is reported below.
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(payload, 0, payload.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                responseBody = reader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            // Message order: the server's "message" field, then its "error" field, then this text
            // when the failure came before any HTTP response.
            string message = "The activation service is unavailable. Please check your internet connection and try again.";
            bool serverResponded = false;
            try
            {
                HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    serverResponded = true;
                    // Wraps the error response in a using block so it is disposed after its body
                    // is read.
                    using (HttpWebResponse response = httpResponse)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        string serverMessage = JsonString(error, "message");
                        if (!string.IsNullOrWhiteSpace(serverMessage)) message = serverMessage;
                        else
                        {
                            string fallbackError = JsonString(error, "error");
                            if (!string.IsNullOrWhiteSpace(fallbackError)) message = fallbackError;
                        }
                    }
                }
            }
            catch {}
            // When no HTTP response came back and the failure was not a timeout, connect failure
            // or DNS failure, the connection advice is dropped for a shorter message.
            if (!serverResponded && ex.Status != WebExceptionStatus.Timeout && ex.Status != WebExceptionStatus.ConnectFailure && ex.Status != WebExceptionStatus.NameResolutionFailure)
                message = "The activation service is unavailable. Please try again.";
            throw new Exception(message);
        }

        // The reply must carry a literal true "ok"; otherwise the server's message, or a default,
        // becomes the exception text the dialog shows.
        if (!JsonBool(responseBody, "ok"))
        {
            string message = JsonString(responseBody, "message");
            if (string.IsNullOrWhiteSpace(message)) message = "The website did not approve this activation code.";
            throw new Exception(message);
        }

        string type = JsonString(responseBody, "licenceType");
        // Only these two tiers can be saved through activation, so any other tier name from the
        // service is rejected before anything is written.
        if (type != "LIFETIME" && type != "MONTHLY-TEST") throw new Exception("The website returned an unsupported licence type.");
        SaveLicence(type, JsonString(responseBody, "activationSource"), JsonString(responseBody, "reference"), JsonString(responseBody, "entitlementExpiresAt"));
        return type;
    }

    private static void LaunchApp()
    {
        // Prefers the per-user install under LocalApplicationData\Programs, and falls back to the
        // folder this gate runs from. The working directory follows whichever copy is chosen.
        string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
        string target = Path.Combine(installDir, "Quick Questions Studio.exe");
        string currentDir = AppDomain.CurrentDomain.BaseDirectory;
        string currentTarget = Path.Combine(currentDir, "Quick Questions Studio.exe");
        string chosenTarget = null;
        string workingDirectory = null;

        if (File.Exists(target)) { chosenTarget = target; workingDirectory = installDir; }
        else if (File.Exists(currentTarget)) { chosenTarget = currentTarget; workingDirectory = currentDir; }

        if (chosenTarget == null)
        {
            MessageBox.Show(
                "Quick Questions Studio could not be found." + Environment.NewLine + Environment.NewLine +
                "Please reinstall Quick Questions Studio and try again.",
                Product,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        ProcessStartInfo startInfo = new ProcessStartInfo(chosenTarget);
        startInfo.WorkingDirectory = workingDirectory;
        startInfo.UseShellExecute = true;
        Process.Start(startInfo);
    }

    private static void OpenPurchasePage()
    {
        try
        {
            // Opens the address through the shell so the default browser handles it. Any failure
            // falls back to a message telling the user where to go.
            ProcessStartInfo startInfo = new ProcessStartInfo(PurchaseUrl);
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }
        catch
        {
            MessageBox.Show("Open elvinix.co.uk and choose Quick Questions Studio.", Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // Returns true when activation succeeds.
    private static bool ShowActivationDialog()
    {
        using (Form dialog = new Form())
        {
            dialog.Text = Product + " — Activate";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ClientSize = new Size(600, 330);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.Font = new Font("Segoe UI", 10F);

            Label title = new Label();
            title.Text = "Activate Quick Questions Studio";
            title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 24);

            Label prompt = new Label();
            prompt.Text = "Paste the activation code issued by Priravia's Jalvadex after your purchase.";
            prompt.Size = new Size(535, 45);
            prompt.Location = new Point(31, 72);

            TextBox code = new TextBox();
            code.Size = new Size(535, 28);
            code.Location = new Point(31, 125);

            Button activate = new Button();
            activate.Text = "Verify and Activate";
            activate.Size = new Size(190, 42);
            activate.Location = new Point(31, 170);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Size = new Size(110, 42);
            cancel.Location = new Point(456, 170);

            Label status = new Label();
            status.Text = "Enter your activation code above.";
            status.Size = new Size(535, 70);
            status.Location = new Point(31, 235);

            bool activated = false;
            activate.Click += delegate
            {
                try
                {
                    activate.Enabled = false;
                    dialog.UseWaitCursor = true;
                    string type = ActivateOnline(code.Text);
                    // Set only after ActivateOnline has returned, which means the licence is
                    // already saved. This flag, not DialogResult, is what the method returns.
                    activated = true;
                    status.ForeColor = Color.DarkGreen;
                    status.Text = type == "LIFETIME" ? "Activated successfully — Lifetime licence." : "Activated successfully — Monthly subscription.";
                    MessageBox.Show(status.Text, Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Activation failed: " + ex.Message;
                }
                finally
                {
                    // Runs after Close on success too, which is harmless because the dialog is
                    // already closing.
                    activate.Enabled = true;
                    dialog.UseWaitCursor = false;
                }
            };
            cancel.Click += delegate { dialog.Close(); };

            dialog.Controls.Add(title);
            dialog.Controls.Add(prompt);
            dialog.Controls.Add(code);
            dialog.Controls.Add(activate);
            dialog.Controls.Add(cancel);
            dialog.Controls.Add(status);
            dialog.ShowDialog();
            return activated;
        }
    }

    private static void ShowLicensedStatus(string licence)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = Product + " — Licence";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ClientSize = new Size(560, 320);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;

            Label title = new Label();
            // Any tier other than LIFETIME or OWNER is titled as a monthly subscription.
            title.Text = licence == "LIFETIME" ? "Licensed — Lifetime" : licence == "OWNER" ? "Licensed — Owner" : "Licensed — Monthly Subscription";
            title.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 25);

            string licenceBody = "Quick Questions Studio is activated on this Windows account.";
            DateTime? licenceExpiry = EntitlementExpiry();
            // The expiry line appears only for MONTHLY-TEST with a stored, parsable expiry, shown
            // as a local date such as "05 March 2025".
            if (licence == "MONTHLY-TEST" && licenceExpiry.HasValue) licenceBody += "\r\nCurrent entitlement valid until " + licenceExpiry.Value.ToLocalTime().ToString("dd MMMM yyyy") + ".";
            Label body = new Label();
            body.Text = licenceBody;
            body.Font = new Font("Segoe UI", 10F);
            body.AutoSize = true;
            body.Location = new Point(31, 84);

            Button launch = new Button();
            launch.Text = "Open Quick Questions Studio";
            launch.Size = new Size(235, 44);
            launch.Location = new Point(31, 225);

            Button activate = new Button();
            activate.Text = "Enter Activation Code";
            activate.Size = new Size(170, 44);
            activate.Location = new Point(285, 225);

            Button cancel = new Button();
            cancel.Text = "Close";
            cancel.Size = new Size(78, 44);
            cancel.Location = new Point(465, 225);

            launch.Click += delegate
            {
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                // The dialog closes before the app starts, so ShowDialog returns and Main ends
                // once the launch has been requested.
                LaunchApp();
            };
            activate.Click += delegate
            {
                // After a successful activation this window closes and a fresh status window opens
                // with the tier read back from the registry. The fresh window runs inside this
                // click handler, so this window's ShowDialog returns only after the new one
                // closes.
                if (ShowActivationDialog())
                {
                    dialog.Close();
                    ShowLicensedStatus(LicenceType());
                }
            };
            cancel.Click += delegate { dialog.Close(); };

            dialog.Controls.Add(title);
            dialog.Controls.Add(body);
            dialog.Controls.Add(launch);
            dialog.Controls.Add(activate);
            dialog.Controls.Add(cancel);
            dialog.ShowDialog();
        }
    }

    private static void ShowTrialStatus(int remaining, bool clockOk)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = Product + " — Free Trial";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ClientSize = new Size(590, 380);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;

            Label title = new Label();
            // Uses the singular form for exactly one day and the plural for every other count.
            title.Text = remaining == 1 ? "Free Trial — 1 day remaining" : "Free Trial — " + remaining + " days remaining";
            title.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 24);

            string statusText = clockOk
                ? "You have full access to Quick Questions Studio during your 7-day trial."
                : "Windows date/time verification failed. Activation may be required.";

            Label body = new Label();
            body.Text = statusText + "\r\n\r\nMonthly — " + MonthlyPrice + "\r\nLifetime — " + LifetimePrice + "\r\n\r\nAlready purchased? Enter your activation code below.";
            body.Font = new Font("Segoe UI", 10F);
            body.AutoSize = true;
            body.Location = new Point(31, 80);

            Button launch = new Button();
            launch.Text = "Open Quick Questions Studio";
            launch.Size = new Size(235, 44);
            launch.Location = new Point(31, 285);

            Button activate = new Button();
            activate.Text = "Enter Activation Code";
            activate.Size = new Size(170, 44);
            activate.Location = new Point(285, 285);

            Button buy = new Button();
            buy.Text = "Buy Licence";
            buy.Size = new Size(100, 44);
            buy.Location = new Point(465, 285);

            launch.Click += delegate
            {
                // The launch button does nothing when the clock check failed; Main only ever
                // passes true, so this case is reached only from other callers.
                if (!clockOk) return;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                LaunchApp();
            };
            activate.Click += delegate
            {
                if (ShowActivationDialog())
                {
                    dialog.Close();
                    ShowLicensedStatus(LicenceType());
                }
            };
            buy.Click += delegate { OpenPurchasePage(); };

            dialog.Controls.Add(title);
            dialog.Controls.Add(body);
            dialog.Controls.Add(launch);
            dialog.Controls.Add(activate);
            dialog.Controls.Add(buy);
            dialog.ShowDialog();
        }
    }

    private static void ShowTrialEnded()
    {
        // This window has no launch button, so the app can only be reached from here by activating
        // first.
        using (Form dialog = new Form())
        {
            dialog.Text = Product + " — Trial Ended";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ClientSize = new Size(590, 360);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;

            Label title = new Label();
            title.Text = "Your 7-day free trial has ended";
            title.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 24);

            Label body = new Label();
            body.Text = "Choose a licence on Priravia's Jalvadex to continue." + Environment.NewLine + Environment.NewLine +
                        "Monthly — " + MonthlyPrice + Environment.NewLine +
                        "Lifetime — " + LifetimePrice + Environment.NewLine + Environment.NewLine +
                        "If you have already purchased, enter your activation code.";
            body.Font = new Font("Segoe UI", 10F);
            body.AutoSize = true;
            body.Location = new Point(31, 82);

            Button buy = new Button();
            buy.Text = "Buy Licence";
            buy.Size = new Size(150, 44);
            buy.Location = new Point(31, 270);

            Button activate = new Button();
            activate.Text = "Enter Activation Code";
            activate.Size = new Size(185, 44);
            activate.Location = new Point(195, 270);

            Button cancel = new Button();
            cancel.Text = "Close";
            cancel.Size = new Size(110, 44);
            cancel.Location = new Point(445, 270);

            buy.Click += delegate { OpenPurchasePage(); };
            // Same flow as in the other windows: a successful activation replaces this window with
            // the licensed status window.
            activate.Click += delegate
            {
                if (ShowActivationDialog())
                {
                    dialog.Close();
                    ShowLicensedStatus(LicenceType());
                }
            };
            cancel.Click += delegate
            {
                dialog.Close();
            };

            dialog.Controls.Add(title);
            dialog.Controls.Add(body);
            dialog.Controls.Add(buy);
            dialog.Controls.Add(activate);
            dialog.Controls.Add(cancel);
            dialog.ShowDialog();
        }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The licence is checked before any trial bookkeeping, so licensed users never touch
        // TrialState or LastSeen.
        string licence = LicenceType();
        if (licence == "OWNER" || licence == "LIFETIME" || licence == "MONTHLY-TEST")
        {
            ShowLicensedStatus(licence);
            return;
        }

        // FirstRun must run before ClockLooksValid, because a first run seeds LastSeen, which the
        // clock check then reads.
        DateTime first = FirstRun();
        bool clockOk = ClockLooksValid();
        // Whole days are counted by rounding down. For example, 6.9 days elapsed gives 6, leaving
        // 1 day; 7.0 days gives 7, leaving 0, so the trial ends.
        int elapsed = (int)Math.Floor((DateTime.UtcNow - first).TotalDays);
        int remaining = Math.Max(0, TrialDays - elapsed);

        // Trial active; the user starts the program from the dialog.
        if (clockOk && remaining > 0)
        {
            ShowTrialStatus(remaining, true);
            return;
        }

        // Trial ended
        ShowTrialEnded();
    }
}
