/*
 * Starts the agent by setting up the console and Windows Forms, and by installing crash handlers
 * that log and exit with code 1. It then runs a hidden MessageForm whose Load event starts the
 * channel hub. The hub serves a fixed set of named RPC channels over a per-user named pipe. After
 * any failure, the hub is rebuilt after an exponential backoff delay.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Oblera.Windows.Messages;
using Oblera.Win32Channel.Win32Finder;

namespace Oblera.Windows.Agent {

    using Application;
    using AutomationFinder = FinderChannel.AutomationFinder;
    using Win32Finder = Oblera.Win32Channel.Win32Finder.Win32Finder;
    using CvChannel = ComputerVision.CvChannel;
    using FileController = global::Windows.Agent.Channels.FileController;

    internal static class Program {

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the thread that runs
        /// Application.Run.
        /// </summary>
        [STAThread]
        static void Main() {
            // Unicode console output keeps non-ASCII text in the logs intact.
            Console.OutputEncoding = System.Text.Encoding.Unicode;

            Settings.Initialize();

            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();

            // Must run before any form is created, because SetUnhandledExceptionMode cannot be
            // changed once windows exist.
            SetupApplicationExceptionHandler();

            // NOTE: Fake window to receive messages
            var form = new MessageForm();
            // The returned Task is discarded, and the hub loop runs on the UI thread until its
            // first await.
            form.Load += (_, _) => RunAgentHub();

            System.Windows.Forms.Application.Run(form);
        }

        static async Task RunAgentHub() {
            int consecutiveFailures = 0;
            int MaxConsecutiveFailures = 50;
            double MaxSleepTime = TimeSpan.FromMinutes(1.0).TotalMilliseconds;

            // Keys are the channel names that clients address. The same channel instances are
            // reused by every hub built below.
            var channels = new Dictionary<string, IChannel> {
                { "attacher", new RpcChannel<WindowAttacher>(new()) },
                { "queries", new RpcChannel<WindowInquirer>(new()) },
                { "health", new RpcChannel<Health>(new()) },
                { "uiaFinder", new RpcChannel<AutomationFinder>(new()) },
                { "win32Finder", new RpcChannel<Win32Finder>(new()) },
                { "ComputerVision", new RpcChannel<CvChannel>(new()) },
                { "files", new RpcChannel<FileController>(new()) },
            };
            Console.WriteLine($"Creating Windows API channel hub with the channels: " + string.Join(", ", channels.Keys));

            // Adding the user name gives each user's agent its own pipe.
            var pipeName = "oblera-connect-windows-agent-" + Environment.UserName;
            NamedPipeChannelHub? hub = null;
            while (true) {
                try {
                    // A new hub is built on each pass, so a failed hub is never run again.
                    hub = new(pipeName, channels);
                    await hub.Run();
                }
                catch (Exception exception) {
                    // The delay is 2^failures ms: 2, 4, … 32768. It is capped at 60000 ms from the
                    // 16th failure on. The counter wraps at 50 to 0, so the 50th failure waits 1
                    // ms and the backoff starts over.
                    consecutiveFailures = (consecutiveFailures + 1) % MaxConsecutiveFailures;
                    var sleepTime = Convert.ToInt32(Math.Min(Math.Pow(2, consecutiveFailures), MaxSleepTime));
                    Console.WriteLine($"Channel will disconnect stopped because of exception (" +
                        $"ConsecutiveFailures: {consecutiveFailures} , " +
                        $"SleepTime: {sleepTime}):\n{exception}");
                    // hub is null only if the very first construction throws.
                    hub?.Disconnect();
                    // Waits without holding the form's UI thread, which runs this loop.
                    await Task.Delay(sleepTime);
                }
            }
        }

        static void SetupApplicationExceptionHandler() {
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // error dialog.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (sender, @event) => {
                Console.WriteLine($"ThreadException: {@event.Exception}");
                Environment.Exit(1);
            };
            // Covers exceptions raised on non-UI threads.
            AppDomain.CurrentDomain.UnhandledException += (sender, @event) => {
                Console.WriteLine($"UnhandledException: {@event.ExceptionObject}");
                Environment.Exit(1);
            };
        }
    }
}
