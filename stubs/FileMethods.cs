// Stand-in for Windows' kernel32 CreateFileW/DeviceIoControl and the clip file system's real-time
// I/O control, none of which exists here: CreateFileW opens the file with the managed FileStream.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IxmeZo.Seltaro.QtCreator
{
    public static class FileMethods
    {
        public enum EIoCvfsControlCode : uint
        {
            F_ENABLERTIO
        }

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;

        public static SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            FileAccess access = 0;
            if ((desiredAccess & GENERIC_READ) != 0)
                access |= FileAccess.Read;
            if ((desiredAccess & GENERIC_WRITE) != 0)
                access |= FileAccess.Write;
            FileMode mode = (creationDisposition == OPEN_EXISTING) ? FileMode.Open : FileMode.OpenOrCreate;
            try
            {
                FileStream fs = new FileStream(fileName, mode, access, (FileShare)shareMode);
                GC.SuppressFinalize(fs); // the caller owns the handle
                return fs.SafeFileHandle;
            }
            catch (Exception)
            {
                return new SafeFileHandle(new IntPtr(-1), true);
            }
        }

        // The real-time I/O switch of the clip file system has no equivalent here
        public static bool DeviceIoControl(SafeFileHandle device, EIoCvfsControlCode controlCode, IntPtr inBuffer,
            uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref int bytesReturned, ref NativeOverlapped overlapped)
        {
            bytesReturned = 0;
            return false;
        }
    }
}
