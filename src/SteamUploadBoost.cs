/*
 * Temporarily raises the Steam send-rate limit on a Valheim Steam socket's connection and later
 * puts it back. TryCreate raises it only when the current limit is positive and lower, and returns
 * null when it changes nothing. Dispose restores the earlier setting only if the connection still
 * holds the value this instance wrote.
 */
using Steamworks;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ServerLoadingScreen;

// Valheim's connection handle is ZSteamSocket.m_con and has no public accessor.
// Cache the field lookup so the helper does it only once.
internal sealed class SteamUploadBoost : IDisposable
{
    static readonly FieldInfo Connection = typeof(ZSteamSocket).GetField(
        "m_con",
        BindingFlags.Instance | BindingFlags.NonPublic);
    const ESteamNetworkingConfigValue Setting =
        ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax;
    const ESteamNetworkingConfigScope Scope =
        ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Connection;
    const ESteamNetworkingConfigDataType Int32Type =
        ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
    readonly IntPtr handle;
    /// <summary>
    /// Earlier limit, written limit, and whether the earlier one was inherited rather than set on
    /// the connection.
    /// </summary>
    readonly int original;
    readonly int applied;
    readonly bool inherited;
    bool disposed;

    SteamUploadBoost(IntPtr handle, int original, int applied, bool inherited)
    {
        this.handle = handle;
        this.original = original;
        this.applied = applied;
        this.inherited = inherited;
    }

    /// <summary>
    /// Reads the limit into a four-byte unmanaged buffer; it accepts a value set on the connection
    /// or one inherited from a wider scope, and reports which through inherited.
    /// </summary>
    static bool
        Read(IntPtr handle, out int value, out bool inherited)
    {
        IntPtr buffer = Marshal.AllocHGlobal(4);
        try
        {
            ulong size = 4;
            var result = SteamGameServerNetworkingUtils.GetConfigValue(
                Setting, Scope, handle, out var type, buffer, ref size);
            inherited = result ==
                ESteamNetworkingGetConfigValueResult
                    .k_ESteamNetworkingGetConfigValue_OKInherited;
            value = 0;
            // Because && binds tighter than ||, this fails on any result other than OK or
            // OKInherited, or when the value is not a four-byte Int32.
            if (!inherited &&
                result !=
                    ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OK ||
                type != Int32Type ||
                size != 4) return false;
            value = Marshal.ReadInt32(buffer);
            return true;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    static bool Set(IntPtr handle, int? value)
    {
        // A null pointer clears the connection-level value, so the connection follows the
        // inherited setting again.
        if (value is null)
        {
            return SteamGameServerNetworkingUtils.SetConfigValue(
                Setting, Scope, handle, Int32Type, IntPtr.Zero);
        }
        IntPtr buffer = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(buffer, value.Value);
            return SteamGameServerNetworkingUtils.SetConfigValue(
                Setting, Scope, handle, Int32Type, buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public static SteamUploadBoost TryCreate(
        object socket, int rateKiB, Action<string> log)
    {
        if (rateKiB <= 0 || socket is not ZSteamSocket || Connection == null) return null;
        try
        {
            var con =
                (HSteamNetConnection)Connection.GetValue(socket);
            IntPtr handle = new(con.m_HSteamNetConnection);
            // Caps the request at 8192 KiB: for example, 16000 becomes 8192 * 1024 = 8388608
            // bytes/s, and 512 becomes 524288.
            int rate = Math.Min(rateKiB, 8192) * 1024;
            // Returns null and leaves the connection untouched when the limit can't be read, is
            // non-positive, or is already at least the target.
            if (!Read(
                    handle, out int original, out bool inherited) ||
                original <= 0 ||
                original >= rate) return null;
            if (!Set(handle, rate)) return null;
            log(
                "Temporary Steam upload limit: " +
                original + " -> " + rate + " bytes/s for this image transfer.");
            return new SteamUploadBoost(handle, original, rate, inherited);
        }
        catch
        {
            log("Steam upload limit unchanged; continuing with the existing connection settings.");
            return null;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // Leaves the limit alone if anything has changed it since; otherwise it clears an
            // inherited original or writes the original value back.
            if (Read(
                    handle, out int current, out bool stillInherited) &&
                !stillInherited && current == applied)
                Set(handle, inherited ? null : original);
        }
        catch
        {
            // The connection or Steam state may already be gone (for example on shutdown).
        }
    }
}
