/*
 * Wraps a native print engine for managed callers through one shared FPSConnector, which creates a
 * PrintProxy on Initialize and forwards dump settings to it. PrintProxy turns its four managed
 * strings into UTF-16 buffers held by a marshal_context, which frees them when its using block
 * ends, so they last only for the FPSEngine.Initialize call. Dump settings arrive as a pointer to
 * a fixed 24-byte NativeString whose bytes are read at raw offsets. Initialize must run before
 * SetFPSDumpParams.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FPSInterop
{
    public class InteropPlaceholder
    {
    }
}

public unsafe class PrintProxy : IDisposable
{
    #region Fields
    private string m_dumpLocation;
    private bool m_dumpData;
    #endregion

    #region Methods
    [return: MarshalAs(UnmanagedType.U1)]
    public bool Initialize(string appName, string logPath, string formsPath, string fontsPath)
    {
        // The context frees the four wchar_t strings once the engine has answered.
        using (msclr.interop.marshal_context context = new msclr.interop.marshal_context())
        {
            // Each marshaler writes its buffer's address into one of these locals. A null input
            // string gives a null pointer, because StringToHGlobalUni returns IntPtr.Zero for
            // null.
            char* app, log, forms, fonts;
            context._clean_up_list.AddLast(new msclr.interop.UnicodeStringMarshaler(&app, appName));
            context._clean_up_list.AddLast(new msclr.interop.UnicodeStringMarshaler(&log, logPath));
            context._clean_up_list.AddLast(new msclr.interop.UnicodeStringMarshaler(&forms, formsPath));
            context._clean_up_list.AddLast(new msclr.interop.UnicodeStringMarshaler(&fonts, fontsPath));
            return FPSEngine.Initialize(app, log, forms, fonts);
        }
    }

    public void SetFPSDumpParams(std.NativeString* filePath, [MarshalAs(UnmanagedType.U1)] bool dumpEnabled)
    {
        // Dumping is only active when a dump location is given
        bool hasLocation = dumpEnabled && *(int*)((byte*)filePath + 16) != 0;

        // Cleared when dumping is off, but m_dumpLocation keeps any earlier value.
        m_dumpData = hasLocation;
        if (hasLocation)
        {
            // If the uint at byte 20 is 16 or more, the characters are read through the pointer
            // stored at the start of the struct. Otherwise they are read from the struct's own
            // bytes, up to the first zero byte.
            sbyte* dumpLocation = 16u <= *(uint*)((byte*)filePath + 20) ? *(sbyte**)filePath : (sbyte*)filePath;
            m_dumpLocation = new string(dumpLocation);
        }
    }

    /// <summary>
    /// Empty, so disposing a PrintProxy releases nothing; subclasses add cleanup by overriding.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}

public unsafe class FPSConnector : IDisposable
{
    #region Fields
    /// <summary>
    /// Created lazily by Instance(); the private constructor stops callers from making others.
    /// </summary>
    private static FPSConnector m_Instance;
    private PrintProxy m_FPSPrinter;
    private bool m_initialized;
    #endregion

    private FPSConnector()
    {
        m_initialized = false;
    }

    #region Methods
    public static FPSConnector Instance()
    {
        if (null == m_Instance)
        {
            m_Instance = new FPSConnector();
        }
        return m_Instance;
    }

    public void Initialize(string appName, string logPath, string formsPath, string fontsPath)
    {
        // Any null argument makes the call a no-op. A false result from the proxy leaves
        // m_initialized false, so a later call builds a fresh PrintProxy and tries again.
        if (!m_initialized &&
            appName != null &&
            logPath != null &&
            formsPath != null &&
            fontsPath != null)
        {
            m_FPSPrinter = new PrintProxy();
            m_initialized = m_FPSPrinter.Initialize(appName, logPath, formsPath, fontsPath);
        }
    }

    public void SetFPSDumpParams(std.NativeString* dumpFilePath, [MarshalAs(UnmanagedType.U1)] bool dumpEnabled)
    {
        // m_FPSPrinter is assigned only in Initialize, so Initialize must have run with non-null
        // arguments first.
        m_FPSPrinter.SetFPSDumpParams(dumpFilePath, dumpEnabled);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}

namespace std
{
    /// <summary>
    /// Fixed 24-byte layout read at raw offsets. SetFPSDumpParams reads the int at byte 16 and the
    /// uint at byte 20, and CopyFrom zeroes both before its calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    [UnsafeValueType]
    public unsafe struct NativeString
    {
        #region Methods
        [SpecialName]
        public static void CopyFrom(NativeString* target, NativeString* source)
        {
            *(int*)((byte*)target + 16) = 0;
            *(int*)((byte*)target + 20) = 0;
            Module1.ql(target, false, 0u);
            Module1.oy(target, source, 0u, uint.MaxValue);
        }

        [SpecialName]
        public static void ReleaseNative(NativeString* target)
        {
            Module1.ql(target, true, 0u);
        }
        #endregion
    }
}

namespace msclr.interop
{
    internal unsafe class UnmanagedBuffer : context_node_base, IDisposable
    {
        #region Fields
        private sbyte* _ptr;
        #endregion

        #region Methods
        private void FreeBuffer()
        {
            Module1.wp(_ptr);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.wp(_ptr);
            }
            else
            {
                FreeBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    internal unsafe class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        #region Fields
        private IntPtr _ip;
        #endregion

        /// <summary>
        /// Copies _from_object into unmanaged memory with a terminating null, so the caller's
        /// pointer stays valid until this marshaler is disposed.
        /// </summary>
        public UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        #region Methods
        private void FreeString()
        {
            if (_ip != IntPtr.Zero)
            {
                // Zeroing _ip after the free makes a second dispose do nothing instead of freeing
                // the same block twice.
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeString();
            }
            else
            {
                FreeString();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Common base of both marshaler types. marshal_context accepts any object and disposes only
    /// those that implement IDisposable.
    /// </summary>
    internal class context_node_base
    {
        #region Fields
        public static bool _Needs_Context = true;
        #endregion
    }

    internal class marshal_context : IDisposable
    {
        #region Fields
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();
        #endregion

        #region Methods
        private void DisposeEntries()
        {
            // Walks from first to last, so entries are released in the order they were added.
            foreach (object entry in _clean_up_list)
            {
                IDisposable disposable = entry as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Entries are released only on explicit disposal; with disposing false nothing is
            // freed.
            if (disposing)
            {
                DisposeEntries();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
