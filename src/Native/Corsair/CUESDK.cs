/*
 * Wraps a native lighting SDK that is loaded at runtime from one of several bundled folders. Load
 * records success in Loaded, and every other entry point checks Loaded and returns false, true or
 * a default value instead of calling an absent library. PerformProtocolHandshake calls Load
 * itself, so it can come first; RequestControl, SetGame and the state calls rely on Loaded already
 * being set. Two state slots are tracked apart: SetState clears the previous state before setting
 * a new one, and SetStateStack with ClearStateStack does the same for a second slot. Both skip the
 * native calls when the name has not changed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Sweet_Transit.GameData;
using STMG.Utility;

namespace Sweet_Transit.Native.Corsair;

/// <summary>
/// Field order and marshalling attributes must match the native struct, because the handshake
/// returns it by value and the fields are read in declaration order.
/// </summary>
public struct CorsairProtocolDetails
{
    [MarshalAs(UnmanagedType.SysInt)]
    private IntPtr sdk_version;
    [MarshalAs(UnmanagedType.SysInt)]
    private IntPtr server_version;

    private int protocol_version;
    private int server_protocol_version;
    
    [MarshalAs(UnmanagedType.I1)]
    private Boolean breaking_changes;

    /// <summary>
    /// For a default struct from a failed handshake the pointer is zero, and PtrToStringAnsi then
    /// returns null, so both version strings are null.
    /// </summary>
    public string Sdk_version
    {
        get
        {
            return Marshal.PtrToStringAnsi(this.sdk_version);
        }
    }
    public string Server_version
    {
        get
        {
            return Marshal.PtrToStringAnsi(this.server_version);
        }
    }
    public Boolean Breaking_changes
    {
        get
        {
            return this.breaking_changes;
        }
    }
}

public static class CUESDK
{
    public static Boolean Loaded;
    static Boolean in_progress;

    [DllImport("CUESDK.dll", EntryPoint = "CgSdkPerformProtocolHandshake", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    static extern CorsairProtocolDetails PerformProtocolHandshakeNative();
    [DllImport(@"CUESDK.dll", EntryPoint = "CgSdkRequestControl", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern Boolean RequestControlNative(int access_mode);
    [DllImport(@"CUESDK.dll", EntryPoint = "CgSdkSetGame", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern Boolean SetGameNative(string name);
    [DllImport(@"CUESDK.dll", EntryPoint = "CgSdkSetState", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern Boolean SetStateNative(string name);
    [DllImport(@"CUESDK.dll", EntryPoint = "CgSdkClearState", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern Boolean ClearStateNative(string name);
    [DllImport(@"CUESDK.dll", EntryPoint = "CgSdkSetEvent", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern Boolean SetEventNative(string name);

    /// <summary>
    /// An empty string means no state is active in that slot; the setters compare against these to
    /// skip repeated calls.
    /// </summary>
    static string state_old = "";
    static string state_stack_old = "";

    public static void Load()
    {
        if (Loaded)
            return;

        // The || chain stops at the first path that loads. If none load, Loaded stays false and
        // the next Load call tries all four again.
        Loaded =
            SystemHelp.TryLoadLibrary("CUE\\x64-2019\\CUESDK.dll") ||
            SystemHelp.TryLoadLibrary("CUE\\x64-2017\\CUESDK.dll") ||
            SystemHelp.TryLoadLibrary("CUE\\x64-2015\\CUESDK.dll") ||
            SystemHelp.TryLoadLibrary("CUE\\x64-2013\\CUESDK.dll");
    }

    public static CorsairProtocolDetails PerformProtocolHandshake()
    {
        Load();

        if (Loaded)
        {
            // Any exception from the native call is swallowed, and the caller gets a zeroed struct
            // with null version strings.
            try
            {
                return PerformProtocolHandshakeNative();
            }
            catch
            {
            }
        }
        return new CorsairProtocolDetails();
    }
    public static Boolean RequestControl()
    {
        return Loaded ? RequestControlNative(0) : false;
    }
    public static Boolean SetGame()
    {
        return Loaded ? SetGameNative("SweetTransit") : false;
    }
    public static Boolean SetState(string name)
    {
        // A call that arrives while another SetState is between its native calls returns false
        // instead of interleaving with it.
        if (in_progress || !Loaded)
            return false;

        // Setting the state that is already active returns true without touching the SDK.
        if (name == state_old)
            return true;

        in_progress = true;

        // The previous state is cleared first so only one state from this slot is active, and the
        // result of the clear is ignored.
        if (state_old != "")
            ClearStateNative(state_old);

        var answer = SetStateNative(name);

        if (answer)
            state_old = name;

        in_progress = false;
        return answer;
    }
    public static Boolean SetStateStack(string name)
    {
        // Unlike SetState, this returns true when the library is not loaded.
        if (name == state_stack_old || !Loaded)
            return true;

        ClearStateStack();
        var answer = SetStateNative(name);

        if (answer)
            state_stack_old = name;

        return answer;
    }
    public static void ClearStateStack()
    {
        if (state_stack_old == "" || !Loaded)
            return;

        ClearStateNative(state_stack_old);
        state_stack_old = "";
    }
    
    public static Boolean SetEvent(string name)
    {
        return Loaded ? SetEventNative(name) : false;
    }
}
