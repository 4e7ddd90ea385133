// Stand-in for the spreadsheet's RTD type library: only the two interfaces RTDServer uses, with the
// members it implements and calls. The spreadsheet itself is a host program and is not rebuilt here.
using System;

namespace Excel
{
    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }

    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
        void Disconnect();
    }
}
