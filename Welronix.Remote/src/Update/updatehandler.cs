/*
 * Handles an offered client update. It ensures a Welronix\Download folder exists under the user's
 * Personal folder and names the target file after the URL's last '/'-separated part. It then shows
 * UpdateHandlerForm with the client type, version, URL and target path. On OK, it starts that file
 * from the download folder and returns true; any other result returns false.
 */
using System;

using Welronix.Remote.Session;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace Welronix.Remote.Update
{
    public class UpdateHandler : IUpdateHandler
    {
        public UpdateHandler()
        {
        }

        public bool OnUpdate(ClientType ct, string newversion, string url, string description, bool force)
        {
            bool res = false;

            // create download folder && filename
            string fn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Welronix");
            if (!Directory.Exists(fn))
                Directory.CreateDirectory(fn);

            fn = Path.Combine(fn, "Download");

            if (!Directory.Exists(fn))
                Directory.CreateDirectory(fn);

            // A URL ending in /pkg/setup.exe yields setup.exe; a URL ending in '/' yields an empty
            // name, so the path is the folder itself.
            string[] x = url.Split('/');
            string lm = x[x.Length - 1];

            string fnfn = Path.Combine(fn, lm);

            UpdateHandlerForm exe = new UpdateHandlerForm(
                ct.ToString(),
                newversion,
                url,
                fnfn);

            if (exe.ShowDialog() == DialogResult.OK)
            {
                Process p = new Process();
                p.StartInfo.FileName = fnfn;
                p.StartInfo.WorkingDirectory = fn;
                p.StartInfo.CreateNoWindow = false;
                p.Start();

                res = true;
            }

            return res;
        }
    }
}
