// Stand-in for the racing simulator, not the real game: it creates the scoring shared memory that
// CoreService opens and keeps writing the project's own Shared samples into it, in a repeating
// race start that the program can record.
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ValtaBex.Core.Data;

namespace Simulator
{
    public static class Program
    {
        const float TrackLength = 2000f;          // m, one lap of a circular track
        const double GridWait = 3.0;              // s with the cars standing and no lights
        const double LightsOff = GridWait + 5.0;  // lights 1 to 5 one a second, then 6
        const double CycleLength = LightsOff + 15.0;
        const float TopSpeed = 60f;               // m/s

        static readonly string[] Names = { "Anna Berg", "Jonas Keller", "Mika Lund", "Paul Roth" };
        static readonly int[] Liveries = { 1101, 1102, 1103, 1104 };
        static readonly float[] Acceleration = { 9f, 8.5f, 8f, 8.8f };  // m/s²
        // Seconds after lights off that each car pulls away; the negative one is a jump start,
        // moving while the lights still show 5.
        static readonly double[] Reaction = { 0.25, 0.4, -0.3, 0.55 };

        public static void Main()
        {
            int size = Marshal.SizeOf(typeof(Shared));
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            using (MemoryMappedFile map = MemoryMappedFile.CreateOrOpen(@"Local\$rFactor2SMMP_Scoring$", size))
            using (MemoryMappedViewStream view = map.CreateViewStream(0, size))
            {
                Console.WriteLine("Simulator stand-in running, Ctrl+C stops it.");
                DateTime start = DateTime.Now;
                while (true)
                {
                    double t = (DateTime.Now - start).TotalSeconds % CycleLength;
                    Marshal.StructureToPtr(Sample(t), buffer, false);
                    Marshal.Copy(buffer, bytes, 0, size);
                    view.Seek(0, System.IO.SeekOrigin.Begin);
                    view.Write(bytes, 0, size);
                    view.Flush();
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// The sample at t seconds into the cycle. Each car stands on its grid slot until its own
        /// start, then accelerates evenly up to TopSpeed; speed and distance follow from that.
        /// </summary>
        static Shared Sample(double t)
        {
            Shared data = new Shared
            {
                TrackName = Padded("Teststrecke"),
                GameInReplay = 0,
                ControlType = 0,
                StartLights = t < GridWait ? 0 : Math.Min(6, (int)(t - GridWait) + 1),
                NumCars = Names.Length,
                DriverData = new DriverData[128]
            };
            for (int i = 0; i < Names.Length; i++)
            {
                double moving = Math.Max(0, t - (LightsOff + Reaction[i]));
                float a = Acceleration[i];
                double rampTime = TopSpeed / a;
                float speed = (float)Math.Min(a * moving, TopSpeed);
                double driven = moving < rampTime
                    ? 0.5 * a * moving * moving
                    : 0.5 * a * rampTime * rampTime + TopSpeed * (moving - rampTime);
                // The grid lies just before the line, 8 m between slots.
                float lapDistance = (float)((TrackLength - 10 - 8 * i + driven) % TrackLength);
                double angle = 2 * Math.PI * lapDistance / TrackLength;
                double radius = TrackLength / (2 * Math.PI);
                data.DriverData[i].CarSpeed = speed;
                data.DriverData[i].Place = i + 1;
                data.DriverData[i].LapDistance = lapDistance;
                data.DriverData[i].Position = new Vector3 { X = (float)(radius * Math.Cos(angle)), Y = 0f, Z = (float)(radius * Math.Sin(angle)) };
                data.DriverData[i].DriverInfo = new DriverInfo { Name = Padded(Names[i]), LiveryId = Liveries[i] };
            }
            return data;
        }

        static byte[] Padded(string text)
        {
            byte[] bytes = new byte[64];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }
    }
}
