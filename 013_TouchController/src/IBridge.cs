/*
 * Declares the contract the controller uses for a bridge link to a touch device, whatever the
 * transport. Events carry frames, touches, state changes and USB disconnects to subscribers.
 * Methods start, stop and reconnect the link, send raw, report, ADB and MTP commands, flash and
 * verify firmware, switch chip power, exchange TF configuration, and step through or play recorded
 * frames. BridgeID numbers the transports an implementation can stand for, and ExecutionResult
 * gives the success code for integer results.
 */
using System;
using System.Collections.Generic;
using Shared;
using System.Diagnostics;
using s = System.Diagnostics.Process;
using System.IO.Ports;

namespace TouchController
{
    /// <summary>
    /// interface for bridge library
    /// </summary>
    public interface IBridge
    {
        event EventHandler<FrameEventArg> FrameReceived;
        event EventHandler<TouchEventArg> TouchReceived;
        event EventHandler<StateChangeEventArg> StateChanged;
        event EventHandler USBDisconnected;

        bool IsWiFi { get; set; }
        string USBID { get; set; }

        void Start();

        void Stop();

        void Reconnect();

        /// <summary>
        /// The reply comes back through the ref string, so the caller has to assign the variable
        /// before passing it.
        /// </summary>
        int SendADBCmd(string cmd, ref string answer);

        int SendCmd(List<byte> cmd, int timeout);
        int SendCmd(List<byte> cmd, int reportID, List<byte> report, int tinmeout);

        string SendMTPCmd(string cmd, int timeout);

        void NotifyDeviceConnectFail();

        void Flash(int address, byte[] hex, int size);
        ushort ReadCRC(int address, int size);
        void Erase();

        string GetBridgeVersion();

        int PowerChip(bool power);
        int DisableConnection(bool disable);

        bool CheckI2CBus();

        int HardResetDevice(int reportID, List<byte> report);

        int InitTouchFusion(int ver, int encryption, UInt16 protocolVer, UInt16 parserVer, string cfgPath);
        int InitTouchDLL(int ver, string cfgPath);

        string GetIP();

        /// <summary>
        /// config receives an unmanaged pointer, and len is passed by ref, so the caller supplies a
        /// starting value that the implementation can overwrite.
        /// </summary>
        int GetTFConfig(out IntPtr config, ref int len);
        int SetTFConfig(byte[] data, int len);

        void UpdateAdbExecutable(string path);
        string GetPort();
        string GetTCPCtrlPort();
        string GetTCPDataPort();

        void SetCurrentFrameIndex(int index);
        int GetCurrentFrameIndex();
        string GetCurrentFrameTimeStamp();


        void Play(UInt32 speed);
        void StopPlay();
    };

    /// <summary>
    /// Bridge types as stored in the BridgeType setting and named in bridgeType.cfg.
    /// </summary>
    public enum BridgeID
    {
        MAXBRIDGE = 0,
        ADBUSB = 1,
        ADBWIFI = 2,
        TCP = 3,
        TormeVan = 4,
    }

    /// <summary>
    /// Result codes of bridge calls such as SetTFConfig; 0 means the call succeeded.
    /// </summary>
    public enum ExecutionResult
    {
        Success = 0,
    }
}
