using System;
using dalreNor.Controls;

namespace dalreNor.Core
{
    public interface dalreNorPlugin
    {
        void Start();
        void Stop();
        string Name();
    }

    /// <summary>
    /// A protocol; it adds itself to Global.InstalledProtocols under GetProtocolID().
    /// </summary>
    public interface dalreNorProtocolPlugin
    {
        bool Connected();
        void Connect();
        string GetProtocolID();
        void RequestInfo(ContactItem ci);
        void RequestAuth(ContactItem ci, string reason);
        void SendAuthReply(ContactItem ci, string reason, bool grant);
        void SaveContact(ContactItem ci);
        void RemoveContact(ContactItem ci);
    }

    /// <summary>
    /// A plugin with a settings page: StartConfig gives its rows (an empty name adds no page),
    /// ReadConfig takes the stored values back.
    /// </summary>
    public interface dalreNorConfigControlPlugin
    {
        fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl);
        fenlerenViewTreeSettings_Section MinimalConfig();
        void ReadConfig();
        void CloseConfig();
    }

    public interface dalreNorHistoryPlugin
    {
    }

    public class dalreNorModuleInfo
    {
    }
}
