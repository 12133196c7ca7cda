/*
 * Exercises the connector and print proxy with hand-built native strings and reflection on private
 * state. Native lays a managed string out in the 24-byte native layout so its address can be
 * passed the way the engine would pass it. Strings of 16 or more characters own unmanaged memory,
 * which the tests free through std.NativeString.ReleaseNative. Field reads private fields by name,
 * so renaming those fields breaks these tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class FPSInteropTests
{
    #region Methods
    // Lays text out as the native side does: inline below 16 characters, else behind a pointer.
    private static std.NativeString Native(string text)
    {
        std.NativeString s = default;
        // For example, "dump.bin" (8 characters) stays in the struct's own bytes, while
        // "/var/spool/print/dump.bin" (25) gets a 26-byte unmanaged buffer so the terminator fits.
        byte* chars = 16 <= text.Length ? (byte*)Marshal.AllocHGlobal(text.Length + 1) : (byte*)&s;
        if (16 <= text.Length)
        {
            *(byte**)&s = chars;
        }
        for (int i = 0; i < text.Length; i++)
        {
            chars[i] = (byte)text[i];
        }
        chars[text.Length] = 0;
        *(int*)((byte*)&s + 16) = text.Length;
        *(uint*)((byte*)&s + 20) = Math.Max(15u, (uint)text.Length);
        return s;
    }

    private static object Field(object owner, string name)
    {
        return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    [Fact]
    public void ConnectorStartsOnceAndHandsOnTheDumpPath()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string log = Path.Combine(folder, "log.txt");
        string missing = Path.Combine(folder, "missing");
        FPSConnector connector = FPSConnector.Instance();
        Assert.Same(connector, FPSConnector.Instance());

        // A null fonts path is expected to write nothing to the log, not even a failed start.
        connector.Initialize("App", log, folder, null);
        Assert.False(File.Exists(log));
        connector.Initialize("App", log, folder, missing);
        connector.Initialize("App", log, folder, folder);
        // A second start after a success must add no line, so the log holds exactly the two
        // entries below.
        connector.Initialize("Again", log, folder, folder);
        Assert.Equal(new[] { "App did not start", "App started" }, File.ReadAllLines(log));

        std.NativeString path = Native("dump.bin");
        connector.SetFPSDumpParams(&path, true);
        object proxy = Field(connector, "m_FPSPrinter");
        Assert.Equal("dump.bin", Field(proxy, "m_dumpLocation"));
        Assert.True((bool)Field(proxy, "m_dumpData"));
    }

    [Fact]
    public void DumpIsOffWithoutALocationAndKeepsTheOldOne()
    {
        PrintProxy proxy = new PrintProxy();
        std.NativeString longPath = Native("/var/spool/print/dump.bin");
        std.NativeString shortPath = Native("other.bin");
        std.NativeString empty = Native("");

        proxy.SetFPSDumpParams(&longPath, true);
        Assert.True((bool)Field(proxy, "m_dumpData"));
        // An empty location is expected to turn dumping off even with the flag set.
        proxy.SetFPSDumpParams(&empty, true);
        Assert.False((bool)Field(proxy, "m_dumpData"));
        proxy.SetFPSDumpParams(&longPath, true);
        // With dumping off, the earlier location is expected to stay rather than take the new
        // path.
        proxy.SetFPSDumpParams(&shortPath, false);
        Assert.False((bool)Field(proxy, "m_dumpData"));
        Assert.Equal("/var/spool/print/dump.bin", Field(proxy, "m_dumpLocation"));
        // Only the long path owns unmanaged memory; the shorter ones sit inline and need no
        // release.
        std.NativeString.ReleaseNative(&longPath);
    }

    [Fact]
    public void NativeStringsCopyAndRelease()
    {
        foreach (string text in new[] { "short", "a path of sixteen or more" })
        {
            std.NativeString source = Native(text);
            std.NativeString copy;
            std.NativeString.CopyFrom(&copy, &source);
            // Capacity 16 or more means offset 0 holds a pointer; otherwise the characters are
            // inline.
            sbyte* chars = 16u <= *(uint*)((byte*)&copy + 20) ? *(sbyte**)&copy : (sbyte*)&copy;
            Assert.Equal(text, new string(chars));
            Assert.Equal(text.Length, *(int*)((byte*)&copy + 16));
            std.NativeString.ReleaseNative(&source);
            std.NativeString.ReleaseNative(&copy);
            // After release the copy is expected back in the empty inline state, with length 0 and
            // capacity 15.
            Assert.Equal(0, *(int*)((byte*)&copy + 16));
            Assert.Equal(15u, *(uint*)((byte*)&copy + 20));
        }
    }
    #endregion
}
