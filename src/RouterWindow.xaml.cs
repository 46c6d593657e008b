/*
 * Lets the user edit one router or SNMP source on a private copy of its config. The constructor
 * fills the controls from that copy, or from a blank MikroTik entry. Kind_Changed shows the panels
 * that fit the chosen kind. Collect writes the controls back into the copy and is called by both
 * Test_Click and Save_Click. Test_Click reads the device with the unsaved values. Only Save_Click
 * stores the copy, plus any newly typed password in protected form, and then closes with
 * DialogResult true.
 */
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Security;
using MrezhovaKarta.Core.Storage;
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace MrezhovaKarta.App
{
    /// <summary>Добавяне/редакция на един източник (роутер или SNMP). Резултат:
    /// <see cref="Window.DialogResult"/>.</summary>
    public partial class RouterWindow : Window
    {
        /// <summary>
        /// Index i of KindBox maps to Kinds[i], so this order must match the order of the labels
        /// set in the constructor.
        /// </summary>
        private static readonly RouterKind[] Kinds = { RouterKind.MikroTik, RouterKind.Asus,
                                                        RouterKind.Snmp, RouterKind.Vendor };
        private readonly RouterConfig _rc;

        public RouterWindow(RouterConfig existing)
        {
            InitializeComponent();
            // копие: „Проба“ и „Отказ“ не бива да променят записа на извикващия
            _rc = existing is null ? new RouterConfig { Kind = RouterKind.MikroTik, Host = "" } : existing with { };

            KindBox.ItemsSource = new[] { "MikroTik (RouterOS API)", "Asus (HTTP)",
                                          Loc.T("RouterKindSnmp"), Loc.T("RouterKindNone") };
            // A kind missing from Kinds gives IndexOf -1, which leaves nothing selected; the Kind
            // property then falls back to Kinds[0].
            KindBox.SelectedIndex = Array.IndexOf(Kinds, _rc.Kind);
            HostBox.Text = _rc.Host;
            PortBox.Text = _rc.Port.ToString();
            NameBox.Text = _rc.DisplayName ?? "";
            TlsBox.IsChecked = _rc.UseHttps;
            UserBox.Text = _rc.User ?? "";
            SsidsBox.Text = _rc.Ssids ?? "";
            // An Id of 0 marks an entry that has not been saved yet. For a saved entry that
            // already has a stored secret, the hint says an empty password box keeps it, matching
            // Save_Click, which writes a secret only when the box is non-empty.
            if (_rc.Id != 0 && App.Engine.Db.GetRouterSecret(_rc.Id) != null)
                KeepRun.Text = " — " + Loc.T("RouterPassKeep");
        }

        /// <summary>Първоначално избран тип спрямо статусния ред на службата.</summary>
        public static RouterKind KindForHint(string hint)
        {
            // Any other hint, including null, falls through to Vendor.
            return hint switch
            {
                "mikrotik" => RouterKind.MikroTik,
                "asus"     => RouterKind.Asus,
                "snmp"     => RouterKind.Snmp,
                _          => RouterKind.Vendor
            };
        }

        /// <summary>
        /// Math.Max turns a -1 selection into index 0, so reading Kind never throws.
        /// </summary>
        private RouterKind Kind { get { return Kinds[Math.Max(0, KindBox.SelectedIndex)]; } }

        private void Kind_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            HelpText.Text = Loc.T(Kind switch
            {
                RouterKind.MikroTik => "RouterHelpMikroTik",
                RouterKind.Asus     => "RouterHelpAsus",
                RouterKind.Snmp     => "RouterHelpSnmp",
                _                   => "RouterHelpNone"
            });
            // Vendor hides the credential panel and shows the SSID panel instead. The test button
            // copies the credential panel's visibility, so a Vendor entry cannot be tested.
            CredPanel.Visibility = Kind == RouterKind.Vendor ? Visibility.Collapsed : Visibility.Visible;
            PassBox.IsEnabled = Kind != RouterKind.Snmp;   // SNMP има само общност (community)
            SsidPanel.Visibility = Kind == RouterKind.Vendor ? Visibility.Visible : Visibility.Collapsed;
            TestButton.Visibility = CredPanel.Visibility;
        }

        private bool Collect()
        {
            // A blank host rejects the input before any field of _rc is changed.
            if (string.IsNullOrWhiteSpace(HostBox.Text)) { HostBox.Focus(); return false; }
            _rc.Kind = Kind;
            _rc.Host = HostBox.Text.Trim();
            // Text that is not a number, such as "abc", stores port 0.
            _rc.Port = int.TryParse(PortBox.Text, out var p) ? p : 0;
            _rc.DisplayName = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim();
            _rc.UseHttps = TlsBox.IsChecked == true;
            _rc.User = string.IsNullOrWhiteSpace(UserBox.Text) ? null : UserBox.Text.Trim();
            _rc.Ssids = string.IsNullOrWhiteSpace(SsidsBox.Text) ? null : SsidsBox.Text.Trim();
            return true;
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            // Collect updates only the private copy, so a test leaves the caller's record and the
            // database unchanged.
            if (!Collect()) return;
            TestButton.IsEnabled = false;
            TestResult.Foreground = System.Windows.Media.Brushes.Black;
            TestResult.Text = "…";
            try
            {
                // An empty box is passed as null rather than as an empty string.
                string plainPass = PassBox.Password.Length > 0 ? PassBox.Password : null;
                // The read is cancelled after 25 seconds.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(25));
                var res = await App.Engine.ReadRouterAsync(_rc, cts.Token, plainPass);
                var sb = new StringBuilder();
                if (!res.Ok)
                {
                    TestResult.Foreground = (System.Windows.Media.Brush)FindResource("Bad");
                    sb.AppendLine(res.Error);
                }
                else
                {
                    TestResult.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
                    // For example, Identity "R1" with a null Version gives "OK · R1".
                    sb.AppendLine($"OK{(res.Identity == null ? "" : " · " + res.Identity)}{(res.Version == null ? "" : " · " + res.Version)}");
                    sb.AppendLine($"Wi-Fi клиенти: {res.Clients.Count}");
                    if (res.InterfaceSsids.Count > 0)
                        sb.AppendLine("SSID: " + string.Join(", ", res.InterfaceSsids.Select(kv => kv.Key + "=" + kv.Value)));
                    if (res.AccessList.Count > 0)
                        sb.AppendLine($"Access-list записи: {res.AccessList.Count}");
                    if (res.BridgeHosts.Count > 0)
                        sb.AppendLine($"Bridge host (MAC→порт): {res.BridgeHosts.Count}");
                    if (res.Neighbors.Count > 0)
                        sb.AppendLine($"Съседи (MNDP/LLDP/CDP): {res.Neighbors.Count}");
                }
                // Warnings are listed whether the read succeeded or failed.
                foreach (var w in res.Warnings) sb.AppendLine("⚠ " + w);
                TestResult.Text = sb.ToString().TrimEnd();
            }
            finally { TestButton.IsEnabled = true; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!Collect()) return;
            // Clears any earlier error so the saved record does not carry it.
            _rc.LastError = null;
            var db = App.Engine.Db;
            db.SaveRouter(_rc);
            // The secret is keyed by _rc.Id as read after SaveRouter, and an empty box leaves any
            // stored secret untouched.
            if (PassBox.Password.Length > 0)
                db.SetRouterSecret(_rc.Id, Secrets.Protect(PassBox.Password));
            PassBox.Clear();   // паролата не остава в полето
            DialogResult = true;
        }
    }
}
