/*
 * Presents a license page that identifies this machine, lets the user pick a plan, starts a paid
 * checkout in the browser and validates a license key against a remote licensing service. The
 * constructor computes the machine ID once and keeps it in _hwid. Both the checkout request and
 * the validation request send that ID, so a key is bound to it. Plan_Click stores the chosen plan
 * in _selectedPlan, and BtnPurchase_Click requires that value before it posts. Every outcome and
 * error is written to TxtResult, and its color shows the kind of result.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.System.Profile;
using Windows.Security.Cryptography;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace RalleZa.Views
{
    public sealed partial class LicenseView : Page
    {
        /// <summary>
        /// One shared client with a fixed base address; the relative paths posted to in the
        /// handlers resolve against it.
        /// </summary>
        private readonly HttpClient _http = new()
        {
            BaseAddress = new Uri("https://api.licensing.example")
        };

        private readonly string _hwid;
        /// <summary>
        /// Stays empty until a plan button is clicked; BtnPurchase_Click treats an empty value as
        /// no selection.
        /// </summary>
        private string _selectedPlan = "";

        public LicenseView()
        {
            // Must run first, because the following lines use TxtHWID and the plan buttons that it
            // creates.
            InitializeComponent();

            _hwid = GetMachineId();
            TxtHWID.Text = _hwid;

            // Preselect the annual plan
            Plan_Click(BtnPlanAnnual, null);
        }

        /// <summary>
        /// Returns the publisher-scoped system ID as a hex string. If that call throws, it derives
        /// a "DEV-" code from the device's friendly name. If the call returns null, it returns a
        /// fixed placeholder.
        /// </summary>
        private string GetMachineId()
        {
            try
            {
                var info = SystemIdentification.GetSystemIdForPublisher();
                if (info != null)
                    return CryptographicBuffer.EncodeToHexString(info.Id);
            }
            catch (Exception)
            {
                var deviceInfo = new EasClientDeviceInformation();
                string fallback = deviceInfo.FriendlyName;
                // Starts from a fixed seed; for each character the hash XORs the character in,
                // then multiplies by a fixed factor, wrapping in 32-bit unsigned arithmetic under
                // the default unchecked context. A null name hashes as empty, which yields "DEV-"
                // followed by the seed in hex.
                uint hash = 2166136261;
                foreach (char ch in fallback ?? "")
                    hash = (hash ^ ch) * 16777619;
                // The X format writes uppercase hex with no leading zeros.
                return $"DEV-{hash:X}";
            }

            // Reached only when the system ID call returns null without throwing.
            return "UNKNOWN-DEVICE-ID";
        }

        private void Plan_Click(object sender, RoutedEventArgs e)
        {
            // The constructor also calls this handler with null event args, which are never read.
            if (sender is not Button b) return;

            // Later lowercased and sent as the plan name in the checkout request.
            _selectedPlan = b.Tag.ToString();

            // Force Accent Color for selected plan
            var accentBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemControlHighlightAccentBrush"];

            // Reset borders
            var transparentBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // All three buttons are reset to a transparent 1-pixel border before the clicked one
            // gets the accent border, so only one button looks selected at a time.
            BtnPlanBasic.BorderBrush = transparentBrush;
            BtnPlanBasic.BorderThickness = new Thickness(1);

            BtnPlanPro.BorderBrush = transparentBrush;
            BtnPlanPro.BorderThickness = new Thickness(1);

            BtnPlanAnnual.BorderBrush = transparentBrush;
            BtnPlanAnnual.BorderThickness = new Thickness(1);

            // Highlight selected
            b.BorderBrush = accentBrush;
            b.BorderThickness = new Thickness(2);
        }

        private async void BtnPurchase_Click(object sender, RoutedEventArgs e)
        {
            // Resets text and color so that a previous result does not linger while validation
            // runs.
            TxtResult.Text = "";
            TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);

            if (string.IsNullOrEmpty(_selectedPlan))
            {
                TxtResult.Text = "Error: Please select a plan.";
                return;
            }
            // The only checks are that the text is non-empty and contains "@".
            if (string.IsNullOrEmpty(TxtEmail.Text) || !TxtEmail.Text.Contains("@"))
            {
                TxtResult.Text = "Error: Enter a valid email.";
                return;
            }
            // IsChecked is nullable, and an indeterminate state counts as unchecked.
            if (!(ChkTerms.IsChecked ?? false))
            {
                TxtResult.Text = "Error: Accept terms first.";
                return;
            }

            try
            {
                // Disabled for the duration of the request; the finally block re-enables it on
                // every path.
                BtnPurchase.IsEnabled = false;
                TxtResult.Text = "Connecting to Stripe secure portal...";

                var reqData = new
                {
                    plan = _selectedPlan.ToLower(),
                    hwid = _hwid,
                    customer_email = TxtEmail.Text.Trim()
                };

                var response = await _http.PostAsJsonAsync("/create-checkout-session", reqData);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<StripeResponse>();
                    // A success status alone is not enough. The body must carry approval_url;
                    // otherwise its error is shown; otherwise a generic message appears.
                    if (!string.IsNullOrEmpty(result?.approval_url))
                    {
                        // Opens checkout in the default browser, so payment finishes outside the
                        // app. TxtPaymentStatus stays visible until a later successful validation
                        // collapses it.
                        await Launcher.LaunchUriAsync(new Uri(result.approval_url));
                        TxtPaymentStatus.Visibility = Visibility.Visible;
                        TxtResult.Text = "Checkout session created. Please pay in your browser.";
                    }
                    else if (!string.IsNullOrEmpty(result?.error))
                    {
                        TxtResult.Text = $"Server Error: {result.error}";
                        TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange);
                    }
                    else
                    {
                        TxtResult.Text = "The server returned an empty URL. Check price_ids in main.py";
                        TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                    }
                }
                else
                {
                    // For a non-success status, shows the raw response body together with the
                    // status code.
                    var errText = await response.Content.ReadAsStringAsync();
                    TxtResult.Text = $"HTTP Error ({response.StatusCode}): {errText}";
                    TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                }
            }
            catch (Exception ex)
            {
                TxtResult.Text = "Connection Failed: " + ex.Message;
                TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
            }
            finally
            {
                BtnPurchase.IsEnabled = true;
            }
        }

        /// <summary>
        /// Both this handler and BtnActivate_Click run the same validation.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            await ValidateLicense();
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            await ValidateLicense();
        }

        private async System.Threading.Tasks.Task ValidateLicense()
        {
            // An empty key is still sent, and the server decides the result.
            string key = TxtLicenseKey.Text.Trim();
            try
            {
                var data = new { key, hwid = _hwid };
                var response = await _http.PostAsJsonAsync("/validate", data);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ValidateResponse>();
                    TxtResult.Text = $"Success! Your license is valid until {result.expiry_date}";

                    TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LightGreen);
                    TxtPaymentStatus.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Any non-success status is reported this way, and the response body is not
                    // read.
                    TxtResult.Text = "Invalid License or HWID mismatch";
                    TxtResult.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                }
            }
            catch
            {
                TxtResult.Text = "Error connecting to server.";
            }
        }
    }

    /// <summary>
    /// Shape of the checkout endpoint's JSON body; either property may be missing and then stays
    /// null.
    /// </summary>
    public class StripeResponse
    {
        public string approval_url { get; set; }
        public string error { get; set; }
    }
}
