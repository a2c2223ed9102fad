/*
 * Entry point that keeps a single instance per user session: the first process owns a named mutex
 * and runs the main form, while a later process asks the running one, through its local HTTP
 * endpoint, to open its window and then exits.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaRel
{
    static class Program
    {
        const int SW_RESTORE = 9;
        const int WM_SHOWME = 0x8001;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // createdNew is true only for the process that created the mutex; the using block
            // keeps it open until Application.Run returns, so later launches see it.
            using (Mutex mutex = new Mutex(true, "RenlaRel", out bool createdNew))
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new LanroTorTMWConnect());
                }
                else
                {
                    // Application is already running
                    try
                    {
                        // Blocks until the request ends; network errors are handled inside
                        // CallShowWindow, and any other failure arrives wrapped in
                        // AggregateException and is ignored, so this process exits quietly.
                        CallShowWindow().Wait();
                    }
                    catch (AggregateException)
                    {
                    }
                }
            }

          
        }

        async static Task CallShowWindow()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync("http://localhost:8128/openForm");

                    // Đảm bảo rằng phản hồi là thành công
                    response.EnsureSuccessStatusCode();

                    await response.Content.ReadAsStringAsync();

                }
                catch (HttpRequestException e)
                {
                    Console.WriteLine($"Request error: {e.Message}");
                }
            }
        }
    }
}
