// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms) and its core
// (Microsoft.Web.WebView2.Core): the browser engine is not on these machines, so it renders nothing.
// Navigation resolves the virtual host names to their folders and completes; each posted message
// goes, in order, as a line to posted-messages.jsonl in the user data folder; CapturePreviewAsync
// writes a PNG of the control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; }

        /// <summary>
        /// The browser executable folder is ignored here, while the real environment runs the
        /// WebView2 runtime found in that folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2
    {
        private readonly string _userData;
        private readonly System.Windows.Forms.Control _control;
        private readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(string userData, System.Windows.Forms.Control control)
        {
            _userData = userData;
            _control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The access kind is dropped, so every mapped folder is open to any page; the real control
        /// uses it to decide which origins may load the folder's files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _hosts[hostName] = folderPath;
        }

        /// <summary>The file a https://host/path address stands for, or null when no folder is mapped.</summary>
        internal string Resolve(string uri)
        {
            var address = new Uri(uri);
            string folder;
            return _hosts.TryGetValue(address.Host, out folder) ? Path.Combine(folder, address.AbsolutePath.TrimStart('/')) : null;
        }

        public void Navigate(string uri)
        {
            string file = Resolve(uri);
            bool success = file != null && File.Exists(file);
            // Completes later, on the thread that navigated, like the real control.
            SynchronizationContext context = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
            context.Post(state => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success)), null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            File.AppendAllText(Path.Combine(_userData, "posted-messages.jsonl"), webMessageAsJson + "\n");
        }

        /// <summary>
        /// The picture is drawn from the control itself and is complete before the method returns;
        /// the real control captures the rendered page asynchronously.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var picture = new Bitmap(Math.Max(1, _control.Width), Math.Max(1, _control.Height)))
            {
                _control.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
                picture.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment == null ? Path.GetTempPath() : environment.UserDataFolder, this);
            return Task.CompletedTask;
        }
    }
}
