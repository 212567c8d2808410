// Stand-in for the Steamworks bindings, which need Steam and its native library: a connection
// handle and the networking config store. Values are kept per connection handle; a connection with
// no value of its own reports the global default as inherited.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
  public struct HSteamNetConnection
  {
    public uint m_HSteamNetConnection;
    public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
  }

  public enum ESteamNetworkingConfigValue { k_ESteamNetworkingConfig_SendRateMax }
  public enum ESteamNetworkingConfigScope { k_ESteamNetworkingConfig_Connection }
  public enum ESteamNetworkingConfigDataType { k_ESteamNetworkingConfig_Int32 }
  public enum ESteamNetworkingGetConfigValueResult
  {
    k_ESteamNetworkingGetConfigValue_BadValue, k_ESteamNetworkingGetConfigValue_OK, k_ESteamNetworkingGetConfigValue_OKInherited
  }

  public static class SteamGameServerNetworkingUtils
  {
    // The global default send rate, in bytes a second.
    static readonly Dictionary<ESteamNetworkingConfigValue, int> defaults = new Dictionary<ESteamNetworkingConfigValue, int>
    { [ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax] = 256 * 1024 };
    static readonly Dictionary<(ESteamNetworkingConfigValue, IntPtr), int> values = new Dictionary<(ESteamNetworkingConfigValue, IntPtr), int>();

    public static ESteamNetworkingGetConfigValueResult GetConfigValue(ESteamNetworkingConfigValue eValue,
      ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, out ESteamNetworkingConfigDataType pOutDataType,
      IntPtr pResult, ref ulong cbResult)
    {
      pOutDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
      if (cbResult < 4) return ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_BadValue;
      bool own; int value;
      lock (values) own = values.TryGetValue((eValue, scopeObj), out value);
      Marshal.WriteInt32(pResult, own ? value : defaults[eValue]);
      cbResult = 4;
      return own ? ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OK
        : ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OKInherited;
    }

    // A null pArg clears the connection's own value.
    public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType,
      IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
    {
      lock (values)
      {
        if (pArg == IntPtr.Zero) values.Remove((eValue, scopeObj));
        else values[(eValue, scopeObj)] = Marshal.ReadInt32(pArg);
      }
      return true;
    }
  }
}
