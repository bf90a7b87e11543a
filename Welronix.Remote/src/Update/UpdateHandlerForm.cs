using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Welronix.Remote.Update
{
    /// <summary>
    /// Offers a new version: shows what is offered, downloads the file from the given URL to the
    /// given path and lets the user take it (OK, once downloaded) or leave it (Cancel).
    /// </summary>
    public class UpdateHandlerForm : Form
    {
        private readonly string url;
        private readonly string file;
        private readonly Label status = new Label();
        private readonly Button ok = new Button();
        private readonly Button cancel = new Button();
        private readonly WebClient client = new WebClient();

        public UpdateHandlerForm(string app, string version, string url, string file)
        {
            this.url = url;
            this.file = file;

            this.Text = "Update " + app;
            this.ClientSize = new Size(420, 130);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            Label offer = new Label { Text = string.Format("{0} version {1} is available:\n{2}", app, version, url), Bounds = new Rectangle(10, 10, 400, 40) };
            this.status.Bounds = new Rectangle(10, 55, 400, 20);
            this.ok.Text = "OK";
            this.ok.Enabled = false;
            this.ok.DialogResult = DialogResult.OK;
            this.ok.Bounds = new Rectangle(240, 90, 80, 28);
            this.cancel.Text = "Cancel";
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Bounds = new Rectangle(330, 90, 80, 28);
            this.Controls.AddRange(new Control[] { offer, this.status, this.ok, this.cancel });
            this.AcceptButton = this.ok;
            this.CancelButton = this.cancel;

            this.client.DownloadProgressChanged += (s, e) => this.status.Text = string.Format("Downloading... {0}%", e.ProgressPercentage);
            this.client.DownloadFileCompleted += this.OnDownloaded;
            this.Load += (s, e) =>
            {
                this.status.Text = "Downloading...";
                this.client.DownloadFileAsync(new Uri(this.url), this.file);
            };
            this.FormClosed += (s, e) => this.client.CancelAsync();
        }

        private void OnDownloaded(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            this.status.Text = e.Error == null ? "Downloaded to " + this.file : "Download failed: " + e.Error.Message;
            this.ok.Enabled = e.Error == null;
        }
    }
}
