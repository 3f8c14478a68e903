/*
 * Shows a fixed-size dialog with the trial or licensed state and runs a browser-based device
 * pairing to activate a licence. Both buttons send a "pair" request through the licence manager,
 * check the returned URL, open it in the browser and start a three-second timer. Each tick sends a
 * "poll" request until the server reports "active" and the licence is installed, or until the
 * pairing code expires. A shared busy flag keeps pairing and polling requests from overlapping.
 * IsDisposed checks after each await stop UI updates once the form is gone.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TimeReader
{
    /// <summary>
    /// Holds a decoder's fixed command byte sequences and turns one received text frame into a
    /// Passing, returning false when the frame does not parse.
    /// </summary>
    public interface IDecoderProtocol
    {
        byte[] Start { get; }
        byte[] Stop { get; }
        byte[] Ack { get; }
        byte[] Repeat { get; }
        bool TryParse(string frame, out Passing passing);
    }

    /// <summary>
    /// Exposes licence state, a remaining count and a Consume call; the dialog reads LicenseManager
    /// directly instead.
    /// </summary>
    public interface ILicenseGate
    {
        bool Licensed { get; }
        int Remaining { get; }
        void Consume();
    }

    public sealed class LicenseDialog : Form
    {
        private readonly LicenseManager manager;
        private readonly Label description = new Label();
        private readonly Label status = new Label();
        private readonly Button activate = new DarkButton();
        private readonly Button buy = new DarkButton();
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
        /// <summary>
        /// Holds the last successful "pair" response; it stays null until then, and CheckActivation
        /// does nothing while it is null.
        /// </summary>
        private Dictionary<string, object> pairing;
        /// <summary>
        /// UTC moment after which the current pairing code is treated as expired.
        /// </summary>
        private DateTime expires;
        /// <summary>
        /// Set during any pair or poll request so that button clicks and timer ticks cannot start a
        /// second request.
        /// </summary>
        private bool busy;

        public LicenseDialog(LicenseManager license)
        {
            manager = license;
            Text = "TimeReader — Licence monoposte";
            ClientSize = new Size(620, 490);
            MinimumSize = Size;
            MaximumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = MainForm.Bg;
            ForeColor = MainForm.TextColor;
            Font = new Font("Segoe UI", 10);
            MaximizeBox = false;
            MinimizeBox = false;

            Label heading = new Label { Text = manager.Licensed ? "Votre licence est active" : "Activez TimeReader", Font = new Font("Segoe UI", 23, FontStyle.Bold), AutoSize = true, Location = new Point(28, 25) };
            Controls.Add(heading);
            description.SetBounds(30, 85, 558, 95);
            // The trial count is derived from Remaining; for example, Remaining 14 shows "6 / 20".
            description.Text = manager.Licensed
                ? "Licence définitive pour cet ordinateur.\r\nVous pouvez travailler sans Internet. Pour changer de PC, ouvrez votre espace client, puis cliquez sur « Déconnecter ce poste »."
                : "Essai : " + (20 - manager.Remaining) + " / 20 passages réels utilisés.\r\nAchetez une licence ou connectez-vous si vous en avez déjà une, y compris une licence offerte par PELDEVIK.";
            Controls.Add(description);
            // Substring(0, 16) requires Device to have at least 16 characters, or the constructor
            // throws.
            TextBox device = new TextBox
            {
                Text = Environment.MachineName + "  •  " + manager.Device.Substring(0, 16),
                ReadOnly = true,
                BackColor = MainForm.Surface,
                ForeColor = ForeColor,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(30, 188),
                Size = new Size(555, 28)
            };
            Controls.Add(device);
            Setup(buy, "Acheter ma licence", 30, 240, 245);
            Setup(activate, "Me connecter / activer", 295, 240, 290);
            Controls.Add(buy);
            Controls.Add(activate);
            LinkLabel espace = new LinkLabel
            {
                Text = "Ouvrir mon espace client",
                AutoSize = true,
                Location = new Point(30, 302),
                LinkColor = MainForm.Gold
            };
            espace.LinkClicked += (s, e) => Process.Start("https://peldevik.com/timereader/");
            Controls.Add(espace);
            status.SetBounds(30, 342, 550, 100);
            status.ForeColor = MainForm.Gold;
            status.Text = manager.Problem;
            Controls.Add(status);
            Button close = new Button { Text = "Fermer", DialogResult = DialogResult.Cancel, Location = new Point(490, 445), Size = new Size(95, 30), BackColor = Color.FromArgb(39, 46, 58), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat };
            Controls.Add(close);
            CancelButton = close;

            // Both buttons run the same pairing flow.
            buy.Click += async (s, e) => await BeginActivation();
            activate.Click += async (s, e) => await BeginActivation();
            // The timer is only started after a pairing succeeds.
            poll.Interval = 3000;
            poll.Tick += async (s, e) => await CheckActivation();
            // Stopping the timer on close keeps ticks from firing against a closed form.
            FormClosed += (s, e) => poll.Stop();
        }

        private async Task BeginActivation()
        {
            if (busy) return;
            busy = true;
            buy.Enabled = activate.Enabled = false;
            status.Text = "Connexion sécurisée à PELDEVIK…";
            try
            {
                // The await yields the UI thread, so the form may have closed by the time the
                // response arrives.
                pairing = await manager.Request("pair", new { device = manager.Device, label = Environment.MachineName });
                if (IsDisposed) return;
                // expires_in is read as seconds; for example, 600 sets the deadline ten minutes
                // from now. A missing key throws into the catch below.
                expires = DateTime.UtcNow.AddSeconds(Convert.ToInt32(pairing["expires_in"]));
                string url = Convert.ToString(pairing["url"]);
                Uri destination;
                // Only an absolute https URL whose host matches exactly is opened, so any
                // subdomain or other host is rejected.
                if (!Uri.TryCreate(url, UriKind.Absolute, out destination) || destination.Scheme != "https" || destination.Host != "peldevik.com")
                    throw new IOException("Adresse d’activation invalide.");
                status.Text = "Code : " + pairing["code"] + "\r\nConnectez-vous dans le navigateur, puis confirmez ce poste.\r\nAprès achat ou validation, la licence sera récupérée ici.";
                Process.Start(url);
                poll.Start();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) status.Text = ex.Message;
            }
            finally
            {
                busy = false;
                // Buttons are re-enabled on success and on failure alike, so the user can start a
                // new pairing.
                if (!IsDisposed) buy.Enabled = activate.Enabled = true;
            }
        }

        private async Task CheckActivation()
        {
            // Ticks that arrive while a request is running are dropped, not queued.
            if (busy || pairing == null) return;
            // Expiry is checked before any request is sent. Clicking again replaces both pairing
            // and the deadline.
            if (DateTime.UtcNow > expires) { poll.Stop(); status.Text = "Code expiré. Cliquez à nouveau sur Me connecter / activer."; return; }
            busy = true;
            try
            {
                var result = await manager.Request("poll", new { id = pairing["id"], secret = pairing["secret"] });
                if (IsDisposed) return;
                // Any other status leaves the timer running, so the next tick asks again.
                if (Convert.ToString(result["status"]) == "active")
                {
                    // If Install throws, the timer is not stopped and polling continues until
                    // expiry.
                    manager.Install(Convert.ToString(result["license"]));
                    poll.Stop();
                    status.Text = "Licence activée sur ce poste. Vous pouvez désormais travailler hors Internet.";
                    description.Text = "Licence définitive monoposte activée.";
                    buy.Enabled = activate.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                // An error does not stop the timer, so failed polls are retried every three
                // seconds until the code expires.
                if (!IsDisposed) status.Text = ex.Message;
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Gives both action buttons the same flat style with a fixed height of 42.
        /// </summary>
        private void Setup(Button b, string text, int x, int y, int width)
        {
            b.Text = text; b.SetBounds(x, y, width, 42); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(47, 87, 144); b.ForeColor = Color.White;
        }
    }
}
