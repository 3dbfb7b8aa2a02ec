using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Windows;

namespace DorleNex.Components
{
    /// <summary>
    /// Named pipe alapú indítás-ellenőrzés: a launcher egy egyedi nevű pipe-ot nyit,
    /// és egy titkos tokent küld a hozzá csatlakozó kliensnek.
    /// </summary>
    public sealed class LaunchGuard : IDisposable
    {
        private readonly NamedPipeServerStream pipe;
        private readonly byte[] token;

        public string PipeName { get; private set; }

        private LaunchGuard(string pipeName, NamedPipeServerStream pipe, byte[] token)
        {
            PipeName = pipeName;
            this.pipe = pipe;
            this.token = token;
        }

        /// <summary>
        /// Létrehozza a launcher oldali pipe-ot és a 32 bájtos titkos tokent.
        /// </summary>
        public static LaunchGuard Create()
        {
            // A fresh GUID per launch gives a unique pipe name, e.g. PrisatecLaunch_ followed by
            // 32 hex digits.
            string pipeName = "PrisatecLaunch_" + Guid.NewGuid().ToString("N");
            byte[] token = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(token);
            }

            // A single instance: only one client can connect to this pipe.
            var pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.None);

            return new LaunchGuard(pipeName, pipe, token);
        }

        /// <summary>
        /// Blokkoló hívás, timeout nélkül: megvárja, amíg a kliens csatlakozik, majd elküldi neki a tokent.
        /// </summary>
        public void WaitForGame()
        {
            // Blocks the calling thread with no timeout until a client connects, so calling it on
            // the UI thread freezes the window.
            pipe.WaitForConnection();
            pipe.Write(token, 0, token.Length);
            pipe.Flush();
            // A pipe nyitva marad, a Dispose zárja le.
        }

        public void Dispose()
        {
            if (pipe != null)
            {
                pipe.Dispose();
            }
        }
    }
}
