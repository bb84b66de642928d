using System;
using System.Threading;
using System.Windows.Forms;

namespace Velrato.Shared.UI
{
    /// <summary>Clipboard writes that never break the caller: an empty text is
    /// skipped, a busy clipboard is retried, and a non-STA caller is served from
    /// a short-lived STA thread.</summary>
    public static class IqClipboard
    {
        public static void SetText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The WinForms clipboard needs an STA thread. A non-STA caller blocks on Join until
            // the helper thread has finished.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                TrySet(text);
                return;
            }
            Thread t = new Thread(() => TrySet(text));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
        }

        private static void TrySet(string text)
        {
            // Up to three attempts, 50 ms apart. After that the text is dropped and the caller
            // gets no signal.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
