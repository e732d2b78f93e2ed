/*
 * Tests EmailAlertService against the settings table and against a throwaway SMTP debugging server
 * run with Python's smtpd module on a free loopback port. That server prints each message it
 * receives, and the tests find mails by scanning the shared TestSupport.Output lines. The tests
 * cover the settings round trip with defaults, the test-mail messages for bad settings and a
 * failed connection, and the once-only mailing of a CONNECTION_LOST alert raised by AlertEngine.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Notifications;

namespace OBMETO.MachineMonitor.Tests;

public class EmailAlertServiceTests
{
    /// <summary>
    /// "-u" makes Python's output unbuffered, so printed mail lines reach Output while the server
    /// is still running.
    /// </summary>
    private static System.Diagnostics.Process StartSmtp(int port) =>
        TestSupport.StartPython(port, "-u", "-m", "smtpd", "-n", "-c", "DebuggingServer", $"127.0.0.1:{port}");

    /// <summary>
    /// UseSsl false makes SendAsync connect without TLS, and the empty Username skips
    /// authentication. The two recipients are separated by "; ", which SendAsync splits on commas,
    /// semicolons and whitespace.
    /// </summary>
    private static SmtpSettings Local(int port) => new()
    {
        Enabled = true, Host = "127.0.0.1", Port = port, UseSsl = false, FromAddress = "monitor@shop.test", ToAddresses = "lead@shop.test; night@shop.test",
    };

    /// <summary>Lines the SMTP server printed that contain <paramref name="text"/>, after giving it time to print.</summary>
    private static int Printed(string text, int atLeast = 1)
    {
        // Polls for up to five seconds and returns the count it found, which may be below atLeast.
        var until = DateTime.UtcNow.AddSeconds(5);
        int count;
        do
        {
            // Reads the shared output list under its lock.
            lock (TestSupport.Output) count = TestSupport.Output.Count(l => l.Contains(text));
            if (count >= atLeast) break;
            Thread.Sleep(100);
        } while (DateTime.UtcNow < until);
        return count;
    }

    [Fact]
    public void Settings_round_trip_one_smtp_setting_per_field_and_unset_gives_defaults()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var email = new EmailAlertService(db);
        var fresh = email.LoadSettings();
        // Unset settings give the SmtpSettings defaults: disabled, empty host, port 587, SSL on
        // and a 10-minute idle threshold.
        Assert.Equal((false, "", 587, true, 10), (fresh.Enabled, fresh.Host, fresh.Port, fresh.UseSsl, fresh.IdleMinutesThreshold));

        email.SaveSettings(new SmtpSettings
        {
            Enabled = true, Host = "mail.shop.test", Port = 465, UseSsl = false, Username = "u", Password = "p",
            FromAddress = "f@shop.test", ToAddresses = "a@shop.test,b@shop.test", IdleMinutesThreshold = 25,
        });
        var s = email.LoadSettings();
        Assert.Equal((true, "mail.shop.test", 465, false, "u", "p", "f@shop.test", "a@shop.test,b@shop.test", 25),
            (s.Enabled, s.Host, s.Port, s.UseSsl, s.Username, s.Password, s.FromAddress, s.ToAddresses, s.IdleMinutesThreshold));
        // Each field lands under its own smtp.* key, and the password is stored as given.
        Assert.Equal("mail.shop.test", db.GetSetting("smtp.host"));
        Assert.Equal("p", db.GetSetting("smtp.password"));
    }

    [Fact]
    public async Task Test_mail_reports_missing_settings_and_failures_and_reaches_the_local_server()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var email = new EmailAlertService(db);
        var port = TestSupport.FreePort();

        // A single space fails the IsNullOrWhiteSpace check just like an empty host.
        var blankHost = Local(port); blankHost.Host = " ";
        email.SaveSettings(blankHost);
        Assert.Equal((false, "SMTP host is not set."), await email.SendTestAsync());
        var disabled = Local(port); disabled.Enabled = false;
        email.SaveSettings(disabled);
        // The enabled check comes first, so only the failure is asserted, not the message.
        Assert.False((await email.SendTestAsync()).Ok);

        email.SaveSettings(Local(port));
        // No server is listening yet, so the connection fails and its exception message is
        // returned.
        var (downOk, downMessage) = await email.SendTestAsync();
        Assert.False(downOk);
        Assert.False(string.IsNullOrWhiteSpace(downMessage));

        var server = StartSmtp(port);
        try
        {
            var (ok, _) = await email.SendTestAsync();
            Assert.True(ok);
            Assert.True(Printed("Subject: [OBMETO] Test email") >= 1);
            // The test body names the host and port, so this line ties the mail to this test's
            // server.
            Assert.True(Printed($"through 127.0.0.1:{port}.") >= 1);
        }
        finally { TestSupport.Stop(server); }
    }

    [Fact]
    public async Task Offline_alert_from_the_alert_engine_is_mailed_once_after_the_idle_threshold_and_only_when_enabled()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var email = new EmailAlertService(db);
        var port = TestSupport.FreePort();
        // A unique name keeps Printed from counting alert subjects left in the shared Output by
        // other tests.
        var name = "VMC-" + Guid.NewGuid().ToString("N")[..8];
        var id = db.AddMachine(new MachineRecord { Name = name, IpAddress = "127.0.0.1", CreatedAt = DateTimeOffset.UtcNow });
        db.UpdateMachineLive(id, MachineState.Offline, null, null, null, null, null, "refused", DateTimeOffset.UtcNow);
        // The machine is already Offline and not connected, which makes AlertEngine raise the
        // single alert asserted below.
        new AlertEngine(db).Evaluate(db.GetMachine(id)!, MachineState.Offline, connected: false);
        var alert = Assert.Single(db.GetAlerts(10));

        var server = StartSmtp(port);
        try
        {
            var settings = Local(port);
            settings.Enabled = false;
            email.SaveSettings(settings);
            await email.ProcessPendingAlertsAsync();
            // When disabled, ProcessPendingAlertsAsync returns before recording anything, so no
            // log row appears.
            Assert.Empty(db.GetNotifiedAlertIds());

            settings.Enabled = true; // the alert is younger than the 10-minute threshold
            email.SaveSettings(settings);
            await email.ProcessPendingAlertsAsync();
            Assert.Empty(db.GetNotifiedAlertIds());

            // A threshold of 0 makes the alert due at once. The machine is still Offline, so it is
            // mailed rather than Skipped.
            settings.IdleMinutesThreshold = 0;
            email.SaveSettings(settings);
            await email.ProcessPendingAlertsAsync();
            await email.ProcessPendingAlertsAsync();
            // The second run finds the logged id and sends nothing, so there is still only one log
            // row.
            Assert.Equal(new[] { alert.Id }, db.GetNotifiedAlertIds());
            // Waits for a second copy, which a repeated mail would print.
            Assert.Equal(1, Printed($"Subject: [OBMETO Alert] {name}: connection lost / offline", atLeast: 2));
        }
        finally { TestSupport.Stop(server); }
    }
}
