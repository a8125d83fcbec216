/*
 * Declares packed, sequential structures and a result enum for exchanging touch data and
 * configuration with native code. Pack = 1 lays fields back to back with no padding. For example,
 * TFCONFIG is 4 × 2 + 40 × 2 + 24 × 2 = 136 bytes, with each mapping array marshaled as exactly
 * its SizeConst elements.
 */
using System;
using System.Collections.Generic;
using Shared;
using System.Management;
using System.Runtime.InteropServices;

namespace TouchController
{
    /// <summary>
    /// Field order follows the Win32 TOUCHINPUT structure; hSource and dwExtraInfo are
    /// pointer-sized, so their width depends on process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TOUCHINPUT
    {
        public int x;
        public int y;
        public IntPtr hSource;
        public uint dwID;
        public uint dwFlags;
        public uint dwMask;
        public uint dwTime;
        public UIntPtr dwExtraInfo;
        public uint cxContact;
        public uint cyContact;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct TOUCHEXTRAINFO
    {
        public uint touchStatus;
        public int zIntensity;
        public uint frameCount;//frame done index
        public uint xReverse;
        public uint yReverse;
    };


    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct TFCONFIG
    {
        public Int16 Row;
        public Int16 Col;
        public Int16 PanelSizeX;
        public Int16 PanelSizeY;
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 40)]
        public Int16[] RowMapping;
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 24)]
        public Int16[] ColMapping;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ParamInfo
    {
        public UInt32 SubPacketID;
        public UInt32 ParamID;
        /// <summary>
        /// With CharSet.Ansi, these string fields are marshaled as pointers to ANSI strings, not as
        /// inline text.
        /// </summary>
        public string Group;
        public string EncodedName;
        /// <summary>
        /// A Boolean field marshals by default as a four-byte Win32 BOOL, not as one byte.
        /// </summary>
        public Boolean Tunable;
        public int Permission;
        public string Description;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SingleTouchInfo
    {
        public int nID;
        public int nInterPoints;
        public int x0;
        public int y0;
        public int hasOrientation;
        public uint major;
        public uint minor;
        public int orientation;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct TouchInfoEx
    {
        public int nRawMin;
        public int nRawMax;
        public int nDeltaMin;
        public int nDeltaMax;
        public int nBaselineMin;
        public int nBaselineMax;
        public int xResolution;
        public int yResolution;

        public int nTouches;
        public List<SingleTouchInfo> listTouches;
    };


    public enum ParseResult
    {
        Success,
        Error,
        UnknownElement,
    }
}
