using System;
using System.Runtime.InteropServices;

// Native std::string helpers on the 24-byte layout: characters inline below capacity 16, else a
// buffer pointer at offset 0; length at 16, capacity at 20.
internal static unsafe class Module1
{
    #region Methods
    public static void ql(std.NativeString* s, bool built, uint newSize)
    {
        byte* chars = (byte*)s;
        if (built && 16u <= *(uint*)(chars + 20))
        {
            // The pointer is read before the characters overwrite it.
            byte* buffer = *(byte**)chars;
            Buffer.MemoryCopy(buffer, chars, 16, newSize);
            wp(buffer);
        }
        *(uint*)(chars + 20) = 15u;
        *(int*)(chars + 16) = (int)newSize;
        chars[newSize] = 0;
    }

    public static std.NativeString* oy(std.NativeString* target, std.NativeString* source, uint pos, uint count)
    {
        count = Math.Min(count, *(uint*)((byte*)source + 16) - pos);
        byte* from = (16u <= *(uint*)((byte*)source + 20) ? *(byte**)source : (byte*)source) + pos;
        uint capacity = *(uint*)((byte*)target + 20);
        byte* to = 16u <= capacity ? *(byte**)target : (byte*)target;
        if (capacity < count)
        {
            to = (byte*)Marshal.AllocHGlobal((int)count + 1);
        }
        Buffer.MemoryCopy(from, to, count + 1, count);
        to[count] = 0;
        if (capacity < count)
        {
            // The old buffer goes only after the copy, in case the source is the target.
            if (16u <= capacity)
            {
                wp(*(byte**)target);
            }
            *(byte**)target = to;
            *(uint*)((byte*)target + 20) = count;
        }
        *(int*)((byte*)target + 16) = (int)count;
        return target;
    }

    public static void wp(void* buffer)
    {
        Marshal.FreeHGlobal((IntPtr)buffer);
    }
    #endregion
}
