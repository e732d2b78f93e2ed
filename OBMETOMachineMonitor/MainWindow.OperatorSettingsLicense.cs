/*
 * Handles the operator, integration, settings and license actions of the main window. These
 * actions are logging good parts, assigning and importing orders, exporting order data, saving AI
 * and email settings, and activating or clearing a license. Most handlers read controls, call
 * App.Shop's database, email or license services, and then refresh either the operator view or the
 * whole window. All three license paths (claim token, pasted text and file) apply the license
 * first and refresh the license UI. On success they start collection and refresh everything.
 * Online activation also keeps or drops a pending claim depending on the failure code.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OBMETO.MachineMonitor.Core.Licensing;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OBMETO.MachineMonitor.Core.Discovery;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Intelligence;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Needs an operator sign-in, a picked machine and a positive whole quantity. A missing machine
    /// returns with no message, while a bad quantity such as "0" or "abc" shows a prompt.
    /// </summary>
    private void LogGood_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Shop.Auth.CanOperate) { MessageBox.Show("Sign in required."); return; }
        if (ScrapMachineCombo.SelectedItem is not MachineRecord m) return;
        if (!int.TryParse(GoodQtyBox.Text, out var qty) || qty <= 0)
        {
            MessageBox.Show("Enter good qty.");
            return;
        }

        // Takes the first active order assigned to this machine. With none, activeOrder is null
        // and the parts are logged with a null order Id.
        var activeOrder = App.Shop.Db.GetProductionOrders("Active")
            .FirstOrDefault(o => o.AssignedMachineId == m.Id);

        App.Shop.Db.AddGoodParts(m.Id, qty, activeOrder?.Id, App.Shop.Auth.DisplayName);
        StatusText.Text = $"Logged {qty} good parts on {m.Name}.";
        // RefreshOperator does not wait, so the operator lists reload in the background while
        // RefreshAll runs.
        RefreshOperator();
        RefreshAll();
    }

    /// <summary>
    /// Both an order and a machine must be picked, but only a missing order shows a message.
    /// </summary>
    private void AssignOrder_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Shop.Auth.CanOperate) { MessageBox.Show("Sign in required."); return; }
        if (OrdersGrid.SelectedItem is not ProductionOrder order)
        {
            MessageBox.Show("Select an order.");
            return;
        }

        if (AssignMachineCombo.SelectedItem is not MachineRecord machine) return;
        App.Shop.Db.AssignOrderToMachine(order.Id, machine.Id);
        // Copies the order's ideal cycle time into the machine config only when it has a value
        // above zero. A null or zero cycle leaves the existing config as it was.
        if (order.IdealCycleSeconds is double cycle && cycle > 0)
        {
            App.Shop.Db.UpdateMachineConfig(machine.Id, machine.Name, order.IdealCycleSeconds, true);
        }

        StatusText.Text = $"Order {order.OrderNumber} assigned to {machine.Name}.";
        RefreshOperator();
    }

    private void ImportErp_Click(object sender, RoutedEventArgs e)
    {
        // The returned count is shown as is, so 0 means nothing in the text was imported.
        var imported = App.Shop.Db.ImportOrdersFromCsv(ErpCsvBox.Text);
        ErpStatus.Text = $"Imported {imported} order(s).";
        RefreshOperator();
    }

    private void LoadErpFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|All|*.*" };
        // Cancelling the dialog does nothing. Otherwise the file text goes into the box and the
        // import runs through the same handler as the import button.
        if (dlg.ShowDialog() == true)
        {
            ErpCsvBox.Text = File.ReadAllText(dlg.FileName);
            ImportErp_Click(sender, e);
        }
    }

    private void ExportErp_Click(object sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBMETO Machine Monitor", "ERP");
        // CreateDirectory does nothing if the folder already exists. The file name carries the
        // time to the second, so each export gets its own file unless two run in the same second.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"erp-actuals-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        File.WriteAllText(path, App.Shop.Db.ExportErpActualsCsv());
        ErpStatus.Text = path;
        // The file is already written at this point, so a failure to open Explorer is ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); } catch { /* best effort */ }
    }

    /// <summary>
    /// The task is discarded on purpose, because RefreshOperatorAsync catches and logs its own
    /// exceptions.
    /// </summary>
    private void RefreshOperator() => _ = RefreshOperatorAsync();

    /// <summary>
    /// Fills both machine pickers and the orders grid. The order picked in the grid is kept by Id,
    /// since the timer rebinds the grid every few seconds while the tab is open.
    /// </summary>
    private async Task RefreshOperatorAsync()
    {
        try
        {
            // Both database reads run together on the thread pool. The code after the await runs
            // back on the UI thread, where the controls can be set.
            var (machines, orders) = await Task.Run(() => (App.Shop.Db.GetMachines(), App.Shop.Db.GetProductionOrders(null)));
            // RebindMachineCombo needs at least one machine; with none the pickers are emptied.
            foreach (var box in new[] { ScrapMachineCombo, AssignMachineCombo })
            {
                if (machines.Count > 0) RebindMachineCombo(box, machines);
                else box.ItemsSource = machines;
            }
            // If nothing was picked, or the picked Id is gone after the reload, FirstOrDefault
            // returns null and the grid selection is cleared.
            var picked = (OrdersGrid.SelectedItem as ProductionOrder)?.Id;
            OrdersGrid.ItemsSource = orders;
            OrdersGrid.SelectedItem = orders.FirstOrDefault(o => o.Id == picked);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, since nothing awaits this task.
            StartupCrashLog.Error(nameof(RefreshOperatorAsync), ex);
        }
    }

    private void LoadAiUi()
    {
        // A new client is built over the database for each load and each save.
        var s = new OpenAiCompatibleLlmClient(App.Shop.Db).Load();
        AiEnabled.IsChecked = s.Enabled;
        AiProvider.Text = s.Provider; AiEndpoint.Text = s.Endpoint;
        AiModel.Text = s.Model; AiApiKey.Password = s.ApiKey;
    }

    private void SaveAi_Click(object sender, RoutedEventArgs e)
    {
        // Text fields are trimmed but the API key is saved exactly as typed.
        new OpenAiCompatibleLlmClient(App.Shop.Db).Save(new AiSettings
        {
            Enabled = AiEnabled.IsChecked == true,
            Provider = AiProvider.Text.Trim(), Endpoint = AiEndpoint.Text.Trim(),
            Model = AiModel.Text.Trim(), ApiKey = AiApiKey.Password
        });
        AiStatus.Text = "AI settings saved.";
    }

    private void LoadSmtpUi()
    {
        var s = App.Shop.Email.LoadSettings();
        SmtpEnabled.IsChecked = s.Enabled;
        SmtpHost.Text = s.Host; SmtpPort.Text = s.Port.ToString();
        SmtpUser.Text = s.Username; SmtpPass.Password = s.Password;
        SmtpFrom.Text = s.FromAddress; SmtpTo.Text = s.ToAddresses; SmtpSsl.IsChecked = s.UseSsl;
    }

    private void SaveSmtp_Click(object sender, RoutedEventArgs e)
    {
        // A port that is not a whole number falls back to 587. For example, "abc" saves 587, while
        // "-1" parses and is saved as -1.
        if (!int.TryParse(SmtpPort.Text, out var port)) port = 587;
        App.Shop.Email.SaveSettings(new OBMETO.MachineMonitor.Core.Domain.SmtpSettings
        {
            Enabled = SmtpEnabled.IsChecked == true,
            Host = SmtpHost.Text.Trim(), Port = port,
            Username = SmtpUser.Text.Trim(), Password = SmtpPass.Password,
            FromAddress = SmtpFrom.Text.Trim(), ToAddresses = SmtpTo.Text.Trim(),
            UseSsl = SmtpSsl.IsChecked == true
        });
        SmtpStatus.Text = "SMTP settings saved.";
    }

    private async void TestSmtp_Click(object sender, RoutedEventArgs e)
    {
        // Saves first so the test uses the values now on screen.
        SaveSmtp_Click(sender, e);
        SmtpStatus.Text = "Sending…";
        var (ok, msg) = await App.Shop.Email.SendTestAsync();
        SmtpStatus.Text = ok ? "Test email sent." : "Failed: " + msg;
    }

    private void CopyHwid_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(App.Shop.License.HardwareId);
        StatusText.Text = "Hardware ID copied.";
    }

    private void OpenStore_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://monitor.store.example/#pricing");
    }

    private async void ActivateOnline_Click(object sender, RoutedEventArgs e)
    {
        // A null Text becomes an empty string, so whitespace or nothing at all both count as a
        // missing token.
        var claim = ClaimTokenBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(claim))
        {
            MessageBox.Show(
                "Paste your claim token from the store success page first.\n\n" +
                "If you have not paid (or started Free), complete that at the store — then activate here.",
                "Payment / claim required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // quietIfMissing is false here, so every failure outcome is reported to the user.
        await ActivateOnlineCoreAsync(claim, quietIfMissing: false);
    }

    /// <summary>
    /// Shared activation path for the button and any caller passing quietIfMissing, which only
    /// suppresses the InvalidResponse failure; every other outcome still reports to the user.
    /// </summary>
    private async Task ActivateOnlineCoreAsync(string claim, bool quietIfMissing)
    {
        OnlineActivateStatus.Text = "Contacting license server…";
        StatusText.Text = "Activating license online…";

        // The client is built fresh for each activation.
        var client = new OnlineLicenseClient(null, null);
        OnlineActivationResult result;
        try
        {
            // A thrown exception reports and returns before the license UI refresh, and the
            // pending claim store is left untouched.
            result = await client.ActivateAndApplyAsync(App.Shop.License, claim);
        }
        catch (Exception ex)
        {
            OnlineActivateStatus.Text = ex.Message;
            MessageBox.Show(ex.Message, "Activation failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The license UI is refreshed for both success and failure results.
        RefreshLicenseUi();
        OnlineActivateStatus.Text = result.Message;

        if (result.Ok)
        {
            // On success the pending claim is taken out of the store so it is not retried.
            // Collection then starts and the window switches to tab 0.
            PendingClaimStore.Take();
            App.Shop.StartCollection();
            RefreshAll();
            Tabs.SelectedIndex = 0;
            MessageBox.Show(result.Message, "License activated", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (quietIfMissing && result.Code == OnlineActivationCode.InvalidResponse)
        {
            return;
        }

        // Keep claim retryable after PastDue / NetworkError failures
        if (result.Code is OnlineActivationCode.PastDue or OnlineActivationCode.NetworkError)
        {
            PendingClaimStore.Save(claim);
        }
        else if (result.Code != OnlineActivationCode.LocalActivateFailed)
        {
            // Any other failure drops the pending claim; LocalActivateFailed is the one code that
            // leaves the store as it was.
            PendingClaimStore.Take();
        }

        // PastDue and PaymentRequired show as warnings, and every other failure code shows as an
        // error.
        var image = result.Code is OnlineActivationCode.PastDue or OnlineActivationCode.PaymentRequired
            ? MessageBoxImage.Warning
            : MessageBoxImage.Error;

        // When the result offers the store, a Yes/No prompt opens result.StoreUrl on Yes.
        // Otherwise a plain failure message is shown.
        if (result.OfferOpenStore)
        {
            var open = MessageBox.Show(
                result.Message + "\n\nOpen the store now to complete payment or manage billing?",
                "Payment required",
                MessageBoxButton.YesNo,
                image);
            if (open == MessageBoxResult.Yes)
                OpenUrl(result.StoreUrl);
        }
        else
        {
            MessageBox.Show(result.Message, "Activation failed", MessageBoxButton.OK, image);
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the system's default handler open the URL. Any failure is shown
            // to the user instead of thrown.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open browser:\n" + ex.Message, "OBMETO Machine Monitor");
        }
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        // Collection starts and tab 0 is selected only for a valid license. The status message is
        // shown either way, and a null message becomes empty.
        var info = App.Shop.License.ActivateFromText(LicenseTextBox.Text);
        RefreshLicenseUi();
        if (info.IsValid)
        {
            App.Shop.StartCollection();
            RefreshAll();
            Tabs.SelectedIndex = 0;
        }

        MessageBox.Show(info.StatusMessage ?? "", "License");
    }

    private void LoadLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "License (*.lic)|*.lic|All|*.*"
        };

        if (dlg.ShowDialog() == true)
        {
            // The license is activated from the file path, and the same file is then read again to
            // fill the text box. Unlike the pasted-text path, a valid license here does not change
            // the selected tab.
            var info = App.Shop.License.ActivateFromFile(dlg.FileName);
            LicenseTextBox.Text = File.ReadAllText(dlg.FileName);
            RefreshLicenseUi();
            if (info.IsValid)
            {
                App.Shop.StartCollection();
                RefreshAll();
            }

            MessageBox.Show(info.StatusMessage ?? "", "License");
        }
    }

    private void ExportSupport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Zip (*.zip)|*.zip",
            FileName = $"obmeto-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        // Cancelling returns before anything is written. The path string returned by the export is
        // shown in both status controls.
        if (dlg.ShowDialog() != true) return;
        try
        {
            SupportStatus.Text = App.Shop.ExportSupportZip(dlg.FileName);
            StatusText.Text = "Support bundle saved: " + SupportStatus.Text;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Support bundle");
        }
    }

    private void ClearLicense_Click(object sender, RoutedEventArgs e)
    {
        // Collection is stopped before the license is cleared. This is the reverse of the
        // activation paths, which apply the license before starting collection.
        App.Shop.StopCollection();
        App.Shop.License.ClearLicense();
        RefreshLicenseUi();
        RefreshAll();
    }

    private bool RequireLicense(LicenseFeatures feature)
    {
        // Returns true at once when the feature is licensed. Otherwise it offers to switch to tab
        // index 11 and returns false whatever the answer, so callers must stop.
        if (App.Shop.License.HasFeature(feature))
            return true;

        var open = MessageBox.Show(
            UxCopy.LicenseRequiredMessage(feature) + "\n\nOpen the License tab now?",
            "Plan upgrade needed",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (open == MessageBoxResult.Yes)
            Tabs.SelectedIndex = 11;

        return false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the UI timer and cancels any running scan before the base close handling, so
        // neither keeps running after the window is gone.
        _uiTimer.Stop();
        _scanCts?.Cancel();
        base.OnClosed(e);
    }
}
