/*
 * A user control that downloads an image for a user name from a configured server and shows it
 * stretched in its picture box. RefreshImage picks the server by name, or, when ServerName is
 * empty, walks the configured servers by index, then starts an asynchronous download. The
 * completion handler decodes the body, keeps the image, resizes the control to it and raises
 * ImageChanged. A refreshing flag allows one request at a time, and failures on auto-chosen
 * servers move to the next index before ImageError is raised.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using com.CydaLix.Taskbar.Tools;

namespace com.CydaLix.Taskbar.Image
{
    public partial class SwivelImage : UserControl
    {
        public delegate void ImageChangedEventHandler();
        /// <summary>
        /// Explicit user name; while null, Username falls back to Settings.Username.
        /// </summary>
        private string username;
        /// <summary>
        /// Last decoded image, owned here and disposed only after a newer one is shown.
        /// </summary>
        private System.Drawing.Image turingImage;
        /// <summary>
        /// True while a request is in flight; RefreshImage returns at once while it is set, so an
        /// extra call is dropped, not queued.
        /// </summary>
        private bool refreshing;
        private ImageType imageType;

        /// <summary>
        /// Starts as the designer size of 300 by 81, then becomes the size of each decoded image;
        /// Refresh resizes the control to it.
        /// </summary>
        public int OriginalWidth { get; private set; }
        public int OriginalHeight { get; private set; }

        public SwivelImage()
            : this(null)
        {
        }

        public SwivelImage(Settings settings)
        {
            InitializeComponent();

            if (settings == null)
            {
                Settings = new Settings();
                Settings.Load();
            }
            else
            {
                Settings = settings;
            }

            OriginalWidth = base.Width;
            OriginalHeight = base.Height;
        }

        /// <summary>
        /// Returns true with no policy errors; otherwise it accepts only when PermitSelfSigned is
        /// on, a chain exists, the sole error is RemoteCertificateChainErrors and every chain
        /// status is one of the four listed.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            if (sslpolicyerrors == SslPolicyErrors.None)
            {
                return true;
            }

            // The != compares the whole flag value, so a self-signed certificate whose name also
            // mismatches carries two flags and is rejected.
            if (!Settings.PermitSelfSigned || chain == null
                || sslpolicyerrors != SslPolicyErrors.RemoteCertificateChainErrors)
            {
                return false;
            }

            // A self-signed certificate reports UntrustedRoot and passes; an expired one reports
            // NotTimeValid and is rejected.
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                if (status.Status != X509ChainStatusFlags.NoError
                    && status.Status != X509ChainStatusFlags.UntrustedRoot
                    && status.Status != X509ChainStatusFlags.RevocationStatusUnknown
                    && status.Status != X509ChainStatusFlags.OfflineRevocation)
                {
                    return false;
                }
            }
            return true;
        }

        public event ImageChangedEventHandler ImageChanged;

        public Settings Settings { get; set; }

        public string ServerName { get; set; }

        public string Username
        {
            get
            {
                return username ?? Settings.Username;
            }
            set
            {
                username = value;
            }
        }

        public ImageType ImageType
        {
            get { return imageType; }
            // Only a real change triggers a download, and only while the control is visible.
            set
            {
                if (value != imageType)
                {
                    imageType = value;
                    if (Visible)
                    {
                        RefreshImage();
                    }
                }
            }
        }

        public event SwivelErrorEventHandler ImageError;

        /// <summary>
        /// Shows the stored image, sizes the control to it, raises ImageChanged, then repaints.
        /// </summary>
        public override void Refresh()
        {
            pbTuring.Image = turingImage;
            base.Width = OriginalWidth;
            base.Height = OriginalHeight;
            ImageChanged?.Invoke();
            base.Refresh();
        }

        public void RefreshImage()
        {
            RefreshImage(0);
        }

        private void RefreshImage(int serverIdx)
        {
            if (refreshing)
            {
                return;
            }
            refreshing = true;

            // An empty ServerName selects Settings by index for failover; a named server is used
            // alone, and serverIdx then only travels as user state.
            bool autoServer = string.IsNullOrEmpty(ServerName);
            ServerSettings serverSettings = autoServer ? Settings[serverIdx] : Settings[ServerName];

            try
            {
                WebClient webClient = new CertificateCheckingWebClient(ValidateServerCertificate);
                if (!serverSettings.UseAutomaticProxy)
                {
                    // NoProxy sends requests without a proxy; otherwise the configured address is
                    // used.
                    webClient.Proxy = serverSettings.NoProxy ? null : new WebProxy(serverSettings.Proxy);
                }

                if (serverSettings.SslEnabled)
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this choice also
                    // applies to other connections opened later in the process.
                    ServicePointManager.SecurityProtocol = serverSettings.TlsType;
                }

                // The handler is attached before the request starts, so the result always reaches
                // Image_OpenReadCompleted.
                webClient.OpenReadCompleted += Image_OpenReadCompleted;
                string baseUrl;

                // TURing, and any value not listed, uses ImageUrl.
                switch (ImageType)
                {
                    case ImageType.StringRequest: 
                        baseUrl = serverSettings.StringRequestUrl; 
                        break;
                    case ImageType.Index: 
                        baseUrl = serverSettings.IndexUrl; 
                        break;
                    default: 
                        baseUrl = serverSettings.ImageUrl; 
                        break;
                }

                // The user name is escaped, null becoming empty: "a b" gives "?username=a%20b".
                // The server index is the user state, which tells the completion handler where to
                // fail over from.
                webClient.OpenReadAsync(
                    new Uri(baseUrl + "?username=" + Uri.EscapeDataString(Username ?? string.Empty)),
                    serverIdx);
            }
            catch (WebException e)
            {
                // Cleared before any retry, because the recursive call would otherwise stop at the
                // refreshing guard.
                refreshing = false;
                // The error body is read to its end and discarded.
                if (e.Response != null)
                {
                    var stream = e.Response.GetResponseStream();
                    if (stream != null)
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            sr.ReadToEnd();
                        }
                    }
                }
                // With three servers, a failure at index 0 tries 1, then 2; a failure at 2, or on
                // a named server, is reported.
                if (autoServer && serverIdx < Settings.ServerCount - 1)
                {
                    RefreshImage(serverIdx + 1);
                }
                else
                {
                    OnImageError(e);
                }
            }
            catch (UriFormatException e)
            {
                // A missing or malformed URL or proxy address is reported, with no failover.
                OnImageError(e);
            }
        }

        private void Image_OpenReadCompleted(object sender, OpenReadCompletedEventArgs result)
        {
            Stream readStream = null;

            // A cancelled request is closed and ends silently, raising no event.
            if (result.Cancelled)
            {
                try { result.Result?.Close(); } catch { }
                refreshing = false;
                return;
            }

            if (result.Error != null)
            {
                try
                {
                    if (result.Error is WebException e)
                    {
                        if (e.Response != null)
                        {
                            var stream = e.Response.GetResponseStream();
                            if (stream != null)
                            {
                                using (StreamReader sr = new StreamReader(stream))
                                {
                                    sr.ReadToEnd();
                                }
                            }
                        }
                        // Same failover rule as the synchronous path, but the retry starts a fresh
                        // asynchronous request.
                        int serverIdx = (int)result.UserState;
                        if (string.IsNullOrEmpty(ServerName) && serverIdx < Settings.ServerCount - 1)
                        {
                            refreshing = false;
                            RefreshImage(serverIdx + 1);
                        }
                        else
                        {
                            OnImageError(e);
                        }
                    }
                    else
                    {
                        // Errors other than WebException are reported at once, without trying
                        // another server.
                        OnImageError(result.Error);
                    }
                }
                finally
                {
                    // Reading Result on a failed completion throws, so the empty catch keeps that
                    // from escaping the finally.
                    try { result.Result?.Close(); } catch (Exception) { }
                }
            }
            else
            {
                try
                {
                    readStream = result.Result;
                    // The image reads its stream for as long as it lives, so it gets a copy that stays open.
                    MemoryStream imageStream = new MemoryStream();
                    readStream.CopyTo(imageStream);
                    imageStream.Position = 0;
                    // The new image is shown before the old one is disposed, so the picture box
                    // never paints a disposed image.
                    System.Drawing.Image previousImage = turingImage;
                    turingImage = System.Drawing.Image.FromStream(imageStream);
                    // Taken from the image so Refresh sizes the control to the image's pixel size.
                    OriginalWidth = turingImage.Width;
                    OriginalHeight = turingImage.Height;
                    Refresh();
                    previousImage?.Dispose();
                    refreshing = false;
                }
                catch (ArgumentException e)
                {
                    // A body that is not an image is reported like any other error.
                    OnImageError(e);
                }
                finally
                {
                    // Closes the network stream; the memory copy stays with the image.
                    readStream?.Close();
                }
            }
        }

        /// <summary>
        /// Clears the guard so a later RefreshImage can run, then raises ImageError with a new
        /// event ID for each error.
        /// </summary>
        private void OnImageError(Exception error)
        {
            refreshing = false;
            ImageError?.Invoke(this, new SwivelErrorEventArgs(error));
        }

        /// <summary>
        /// Checks the server certificate of its own requests with the given callback, leaving the
        /// process-wide callback to the rest of the process.
        /// </summary>
        private class CertificateCheckingWebClient : WebClient
        {
            private readonly RemoteCertificateValidationCallback validationCallback;

            public CertificateCheckingWebClient(RemoteCertificateValidationCallback validationCallback)
            {
                this.validationCallback = validationCallback;
            }

            /// <summary>
            /// Only HttpWebRequest gets the callback; other request types pass through unchanged.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request is HttpWebRequest httpRequest)
                {
                    httpRequest.ServerCertificateValidationCallback = validationCallback;
                }
                return request;
            }
        }
    }
}
