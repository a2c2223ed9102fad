/*
 * Invisible native window that listens for the private WM_SHOWME message and, on receiving it,
 * restores the main form and brings it to the foreground on the form's UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenlaRel
{
    public class MessageWindow : NativeWindow
    {
        private const int WM_SHOWME = 0x8001;
        private LanroTorTMWConnect mainForm;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public MessageWindow(LanroTorTMWConnect form)
        {
            this.mainForm = form;
            // Default CreateParams give a hidden window whose handle other code can post to.
            this.CreateHandle(new CreateParams());
        }

        const int SW_RESTORE = 9;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SHOWME)
            {
                this.mainForm.Invoke(new Action(() =>
                {
                    this.mainForm.Show();
                    mainForm.WindowState = FormWindowState.Normal;
                    ShowWindow(mainForm.Handle, SW_RESTORE);
                    SetForegroundWindow(mainForm.Handle);
                }));
               
            }
            
            // Every message, WM_SHOWME included, still reaches the default handling.
            base.WndProc(ref m);
        }
    }
}
