// Stand-in for Office's Extensibility interop assembly: only the members the add-in and the
// stand-in host use. No registry serves the real one.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_Startup = 1
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0
    }

    /// <summary>The interface a COM add-in offers its host, called in the order the host loads it.</summary>
    public interface IDTExtensibility2
    {
        void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
