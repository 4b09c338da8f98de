/*
 * Writes a string to the Windows clipboard as UTF-16 text through user32 and kernel32 calls,
 * retrying when the clipboard cannot be opened.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VeldaTec.Services
{
    public static class NativeClipboard
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Returns false for null text, allocation or lock failure, or three failed attempts; owner
        /// is passed to OpenClipboard and may be zero.
        /// </summary>
        public static bool SetText(string text, IntPtr owner = default)
        {
            if (text == null) return false;
            // OpenClipboard fails while another window holds the clipboard, so each attempt is
            // followed by a 20 ms wait, roughly 60 ms in total.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (OpenClipboard(owner))
                {
                    try
                    {
                        // Clears the clipboard before data is placed, and with an open clipboard
                        // also makes the owner window the clipboard owner.
                        EmptyClipboard();
                        // Two bytes per UTF-16 char plus a two-byte terminator: "abc" needs 8
                        // bytes, with the terminator at offset 6.
                        int size = (text.Length + 1) * 2;
                        IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)size);
                        // The early return still runs the outer finally, so the clipboard is
                        // closed.
                        if (hGlobal == IntPtr.Zero) return false;
                        IntPtr chars = GlobalLock(hGlobal);
                        if (chars == IntPtr.Zero) { GlobalFree(hGlobal); return false; }
                        try
                        {
                            Marshal.Copy(text.ToCharArray(), 0, chars, text.Length);
                            // The terminator is written after the last char, at byte offset Length
                            // times 2.
                            Marshal.WriteInt16(chars, text.Length * 2, 0);
                        }
                        finally
                        {
                            // The block must be unlocked before it is handed to SetClipboardData.
                            GlobalUnlock(hGlobal);
                        }
                        // On success the system owns the block, so it is not freed here.
                        if (SetClipboardData(CF_UNICODETEXT, hGlobal) != IntPtr.Zero)
                            return true;
                        // Freed only when handoff failed; the loop then retries after the wait.
                        GlobalFree(hGlobal);
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
                Thread.Sleep(20);
            }
            return false;
        }
    }
}
