using System.Runtime.InteropServices;

namespace ValtaBex.Core.Data
{
    /// <summary>
    /// One sample of the simulator's scoring shared memory, as CoreService maps it. The layout is
    /// sequential and every array has a fixed size, so Marshal.SizeOf gives the mapped size.
    /// Names are NUL-padded UTF-8 bytes, read through MainWindow.Trim.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Shared
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TrackName;
        public int GameInReplay;
        public int ControlType;
        public int StartLights;
        public int NumCars;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public DriverData[] DriverData;
    }

    /// <summary>
    /// One car slot. CarSpeed is in m/s; -1 means no live car.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DriverData
    {
        public DriverInfo DriverInfo;
        public Vector3 Position;
        public float CarSpeed;
        public float LapDistance;
        public int Place;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DriverInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Name;
        public int LiveryId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;
    }
}
