// Stand-in support, not product code: a pseudo-terminal opened through libc, the port the device
// stand-in answers on. The stand-in owns the master side and keeps the slave side open itself, so the
// host may open and close the slave (its serial port) as often as it likes.
using System;
using System.Runtime.InteropServices;

namespace HUMS.Stubs
{
    public class PseudoTerminal : IDisposable
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const int TCSANOW = 0;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int poll(short[] fds, uint nfds, int timeout);

        int master = -1;
        int slave = -1;

        public string SlaveName { get; private set; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("Cannot open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            SlaveName = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(SlaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
        }

        /// <summary>Waits up to 100 ms for bytes from the host; returns how many were read (0: none).</summary>
        public int Read(byte[] buffer)
        {
            const short POLLIN = 1;
            int fd = master;
            if (fd < 0) return 0;
            short[] pfd = new short[] { (short)(fd & 0xFFFF), (short)(fd >> 16), POLLIN, 0 };
            if (poll(pfd, 1, 100) <= 0 || (pfd[3] & POLLIN) == 0) return 0;
            long n = (long)read(fd, buffer, (IntPtr)buffer.Length);
            return n < 0 ? 0 : (int)n;
        }

        public void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                byte[] part = new byte[data.Length - done];
                Array.Copy(data, done, part, 0, part.Length);
                long n = (long)write(master, part, (IntPtr)part.Length);
                if (n <= 0) return;
                done += (int)n;
            }
        }

        public void Dispose()
        {
            if (slave >= 0) close(slave);
            if (master >= 0) close(master);
            slave = master = -1;
        }
    }
}
