using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Lorralor.Assemble.Tests
{
    /// <summary>A socat pty pair: the driver opens COM1 (interface setting COM "1", a path relative to the working directory), the test's device peer talks on Peer.</summary>
    sealed class PtyPair : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
        readonly Process _socat;
        public readonly string Com;
        public readonly FileStream Peer;

        public PtyPair()
        {
            Directory.CreateDirectory(_dir);
            Com = _dir + "/COM1";
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Com + " pty,raw,echo=0,link=" + _dir + "/peer") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(Com) && File.Exists(_dir + "/peer")); i++)
                Thread.Sleep(50);
            Peer = new FileStream(_dir + "/peer", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        /// <summary>Runs open (the drivers' connect) in the pair's directory, where "COM1" is the pty.</summary>
        public void InDir(Action open)
        {
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _dir;
            try { open(); }
            finally { Environment.CurrentDirectory = old; }
        }

        public void Write(byte[] b)
        {
            Peer.Write(b, 0, b.Length);
            Peer.Flush();
        }

        /// <summary>Runs the device: each chunk read from the line goes to answer, whose reply (if any) is written back.</summary>
        public void Serve(Func<byte[], byte[]> answer)
        {
            new Thread(() =>
            {
                var buf = new byte[1024];
                try
                {
                    int n;
                    while ((n = Peer.Read(buf, 0, buf.Length)) > 0)
                    {
                        byte[] reply = answer(ArrayPart(buf, 0, n));
                        if (reply != null)
                            Write(reply);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static byte[] ArrayPart(byte[] b, int off, int n)
        {
            var r = new byte[n];
            Array.Copy(b, off, r, 0, n);
            return r;
        }

        public static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            for (int i = 0; i < ms / 50 && !done(); i++)
                Thread.Sleep(50);
            return done();
        }

        public void Dispose()
        {
            try { _socat.Kill(); _socat.WaitForExit(2000); } catch (Exception) { }
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }
    }
}
