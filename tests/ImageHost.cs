/*
 * Starts a helper HTTP process, learns its port from standard output and records every other
 * output line as a request target. It hosts a SwivelImage on a shown form and counts the control's
 * ImageChanged and ImageError events. Each wait pumps the Windows Forms message loop on the test
 * thread, so completions posted to the synchronization context can run. Callers construct the
 * host, build endpoints with Server once Port is known, call Show, then read results through
 * WaitForEvent and Requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using com.CydaLix.Taskbar.Tools;

namespace com.CydaLix.Taskbar.Image.Tests
{
    /// <summary>
    /// A shown form that holds a SwivelImage, and the stand-in image server (stubs/image_server.py) it asks.
    /// </summary>
    internal sealed class ImageHost : IDisposable
    {
        private readonly Process server;
        private readonly Form form = new Form();
        private readonly List<string> requests = new List<string>();

        public ImageHost(string arguments = "")
        {
            // A program's message loop installs this context; WebClient posts its completion to it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The script runs from the test output folder, and the arguments are appended, e.g.
            // "--tls".
            server = Process.Start(new ProcessStartInfo("python3", "image_server.py " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            server.OutputDataReceived += (sender, e) =>
            {
                // Null data marks the end of the stream when the process exits.
                if (e.Data == null)
                {
                    return;
                }
                // This handler runs off the test thread, so the list is guarded against concurrent
                // reads in Requests.
                lock (requests)
                {
                    if (e.Data.StartsWith("listening on "))
                    {
                        Port = int.Parse(e.Data.Substring("listening on ".Length));
                    }
                    else
                    {
                        requests.Add(e.Data);
                    }
                }
            };
            server.BeginOutputReadLine();
            // Blocks until the port line arrives; after 20 seconds it returns with Port still 0.
            Pump(() => Port != 0);
        }

        public int Port { get; private set; }
        public SwivelImage Image { get; private set; }
        public int Changes { get; private set; }
        public List<SwivelErrorEventArgs> Errors { get; } = new List<SwivelErrorEventArgs>();

        public ServerSettings Server(string name, string url = null)
        {
            url = url ?? "http://127.0.0.1:" + Port;
            return new ServerSettings
            {
                Name = name,
                ImageUrl = url + "/image",
                IndexUrl = url + "/index",
                StringRequestUrl = url + "/string",
                UseAutomaticProxy = true
            };
        }

        public SwivelImage Show(Settings settings)
        {
            // Each call creates a new control, but Changes and Errors keep counting across calls.
            Image = new SwivelImage(settings);
            Image.ImageChanged += () => Changes++;
            Image.ImageError += (sender, e) => Errors.Add(e);
            form.Controls.Add(Image);
            form.Show();
            return Image;
        }

        /// <summary>
        /// Pumps messages until the control raises ImageChanged or ImageError.
        /// </summary>
        public void WaitForEvent()
        {
            // Only events raised after this baseline end the wait.
            int seen = Changes + Errors.Count;
            Pump(() => Changes + Errors.Count > seen);
        }

        /// <summary>
        /// The request targets the server printed, once it printed at least count of them.
        /// </summary>
        public string[] Requests(int count)
        {
            // Returns a snapshot of all lines so far, which may hold more than count.
            Pump(() => { lock (requests) { return requests.Count >= count; } });
            lock (requests)
            {
                return requests.ToArray();
            }
        }

        private static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout does not throw; the assertions that follow catch a missing result.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Closing the form first also disposes the hosted control before the helper process is
            // killed.
            form.Dispose();
            server.Kill();
            server.Dispose();
        }
    }
}
