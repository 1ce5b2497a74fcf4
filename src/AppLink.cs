/*
 * The app window's single instance, between processes on this machine. The claim is a listener on
 * a fixed loopback port: binding it is taking the claim. A later start, or the overlay once it is
 * up, connects and sends one line, "page " plus the page it was asked for, or "started"; the
 * listener hands each line to the window's thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

internal static class AppLink {
    private const int Port = 47613;
    private static TcpListener listener;

    // The page this process's own Claim was given: the window opens on it.
    public static string Page = "";

    public static bool Claim(string page) {
        Page = page;
        try {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            return true;
        } catch (SocketException) {
            listener = null;
            // The running window takes the page; if nothing answers, this start runs on its own.
            return !Send("page " + page);
        }
    }

    public static void Started() {
        // A refused loopback connect takes a second or two on Windows; the overlay needn't wait.
        ThreadPool.QueueUserWorkItem(_ => Send("started"));
    }

    // Run once the window has its handle: lines sent before then wait in the listener's queue.
    public static void Listen(Control window, Action<string> take) {
        TcpListener mine = listener;
        if (mine == null) return;
        new Thread(() => {
            while (true) {
                string line;
                try {
                    using (TcpClient client = mine.AcceptTcpClient()) {
                        // a caller that sends nothing must not stall the ones after it
                        client.ReceiveTimeout = 2000;
                        line = new StreamReader(client.GetStream()).ReadLine();
                    }
                } catch (IOException) {
                    continue;
                } catch (Exception) {
                    return;   // Release stopped the listener
                }
                if (line != null) window.BeginInvoke(take, line);
            }
        }) { IsBackground = true }.Start();
    }

    // Lets another process take the claim: the updated copy, right after this one.
    public static void Release() {
        if (listener != null) listener.Stop();
        listener = null;
    }

    private static bool Send(string line) {
        try {
            using (TcpClient client = new TcpClient()) {
                client.Connect(IPAddress.Loopback, Port);
                using (StreamWriter writer = new StreamWriter(client.GetStream()))
                    writer.WriteLine(line);
            }
            return true;
        } catch (SocketException) {
            return false;
        }
    }
}
