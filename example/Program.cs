using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Usage: LOG FORMS FONTS DUMPFILE. Starts the engine, shows its log, then hands it the dump file.
internal static unsafe class Program
{
    #region Methods
    private static void Main(string[] args)
    {
        FPSConnector connector = FPSConnector.Instance();
        connector.Initialize("Example", args[0], args[1], args[2]);
        Console.Write(File.ReadAllText(args[0]));

        // The dump file as the native side holds it: characters behind the pointer at offset 0,
        // length at 16 and a capacity of 16 or more at 20.
        byte[] text = Encoding.UTF8.GetBytes(args[3] + "\0");
        uint capacity = Math.Max(16u, (uint)text.Length - 1u);
        byte* buffer = (byte*)Marshal.AllocHGlobal((int)capacity + 1);
        Marshal.Copy(text, 0, (IntPtr)buffer, text.Length);
        std.NativeString path;
        *(byte**)&path = buffer;
        *(int*)((byte*)&path + 16) = text.Length - 1;
        *(uint*)((byte*)&path + 20) = capacity;

        std.NativeString copy;
        std.NativeString.CopyFrom(&copy, &path);
        connector.SetFPSDumpParams(&copy, true);
        std.NativeString.ReleaseNative(&copy);
        Marshal.FreeHGlobal((IntPtr)buffer);
        connector.Dispose();
    }
    #endregion
}
