/*
 * The tests stand in for the simulator: they create the named scoring map, fill it with one
 * marshalled Shared sample and run CoreService.Run on a background thread polling at rate 10.
 * Event handlers run on that thread, so every list they fill is locked on both sides. The first
 * test expects no events before the map exists, field values that survive the round trip, and one
 * true connection report. The second test blocks inside a sample handler, closes and reopens the
 * map, and expects the states true, false, true, false at an unchanged stack depth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ValtaBex.Core;
using ValtaBex.Core.Data;
using Xunit;

namespace ValtaBex.Tests
{
    public class CoreServiceTests
    {
        /// <summary>
        /// The test plays the simulator: it creates the scoring map that CoreService opens and
        /// writes one Shared sample into it, marshalled to exactly the mapped size.
        /// </summary>
        private static MemoryMappedFile CreateSimulatorMap(Shared sample)
        {
            int size = Marshal.SizeOf(typeof(Shared));
            byte[] bytes = new byte[size];
            // The array is pinned only while StructureToPtr writes into it; after that it is used
            // only as a managed byte array.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(sample, handle.AddrOfPinnedObject(), false);
            handle.Free();
            MemoryMappedFile map = MemoryMappedFile.CreateNew(@"Local\$rFactor2SMMP_Scoring$", size);
            using (MemoryMappedViewStream view = map.CreateViewStream())
            {
                view.Write(bytes, 0, size);
            }
            return map;
        }

        private static byte[] Padded(string text)
        {
            // 64 bytes matches the SizeConst of the name arrays; unused bytes stay zero, which the
            // asserts strip with TrimEnd('\0'), and text longer than 64 UTF-8 bytes makes GetBytes
            // throw.
            byte[] bytes = new byte[64];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Waits at most 100 rounds of 100 ms, about 10 s, and returns quietly on timeout, so
            // the asserts that follow are what report the failure.
            for (int wait = 0; wait < 100 && !condition(); wait++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void Run_delivers_samples_and_reports_the_connection_once()
        {
            CoreService service = new CoreService();
            service.PollingRate(10);
            List<Shared> samples = new List<Shared>();
            List<bool> states = new List<bool>();
            service.DataSyncEvent += (sender, data) => { lock (samples) samples.Add(data); };
            service.RaceroomStateEvent += (sender, state) => { lock (states) states.Add(state); };
            Thread thread = new Thread(service.Run) { IsBackground = true };
            thread.Start();

            // Half a second with no map must yield neither a state change nor a sample.
            Thread.Sleep(500);
            lock (states) Assert.Empty(states);
            lock (samples) Assert.Empty(samples);

            Shared sample = new Shared
            {
                TrackName = Padded("Teststrecke"),
                StartLights = 5,
                NumCars = 2,
                DriverData = new DriverData[128]
            };
            sample.DriverData[0] = new DriverData { CarSpeed = 12.5f, Place = 1, LapDistance = 40f, DriverInfo = new DriverInfo { Name = Padded("Anna Berg"), LiveryId = 7 } };
            // CarSpeed -1 marks a slot with no live car; the asserts check that such a slot still
            // arrives unchanged.
            sample.DriverData[1] = new DriverData { CarSpeed = -1f, Place = 2, Position = new Vector3 { X = 1f, Y = 2f, Z = 3f }, DriverInfo = new DriverInfo { Name = Padded("Jonas Keller") } };

            using (CreateSimulatorMap(sample))
            {
                // Run retries 3 s after a missing map, so the first sample comes within that pause.
                WaitUntil(() => { lock (samples) return samples.Count >= 5; });
                service.Terminated = true;
                thread.Join(2000);
            }

            lock (samples)
            {
                Assert.True(samples.Count >= 5);
                // The map holds one fixed sample, so any delivered sample should match it; the
                // last one is checked.
                Shared received = samples[samples.Count - 1];
                Assert.Equal("Teststrecke", Encoding.UTF8.GetString(received.TrackName).TrimEnd('\0'));
                Assert.Equal(5, received.StartLights);
                Assert.Equal(2, received.NumCars);
                Assert.Equal(12.5f, received.DriverData[0].CarSpeed);
                Assert.Equal(40f, received.DriverData[0].LapDistance);
                Assert.Equal(7, received.DriverData[0].DriverInfo.LiveryId);
                Assert.Equal("Jonas Keller", Encoding.UTF8.GetString(received.DriverData[1].DriverInfo.Name).TrimEnd('\0'));
                Assert.Equal(2, received.DriverData[1].Place);
                Assert.Equal(3f, received.DriverData[1].Position.Z);
            }
            // Many samples are read, but the connection is reported only once.
            lock (states) Assert.Equal(new List<bool> { true }, states);
            Assert.True(service.get_raceroom_state());
        }

        /// <summary>
        /// The simulator closes its map and opens it again, then closes it for good. CoreService
        /// must hold none of the map's handles once a sample is read, must retry without calling
        /// itself deeper, and must end when Terminated is set while the simulator is off.
        /// </summary>
        [Fact]
        public void Run_lets_go_of_the_map_and_retries_in_the_same_frame_until_terminated()
        {
            CoreService service = new CoreService();
            service.PollingRate(10);
            List<int> depths = new List<int>();
            List<bool> states = new List<bool>();
            ManualResetEvent release = new ManualResetEvent(false);
            service.DataSyncEvent += (sender, data) =>
            {
                // The frame count at each sample shows whether retries nest deeper; WaitOne then
                // holds the service thread inside the handler.
                lock (depths) depths.Add(new StackTrace().FrameCount);
                release.WaitOne();
            };
            service.RaceroomStateEvent += (sender, state) => { lock (states) states.Add(state); };
            Shared sample = new Shared { NumCars = 1, DriverData = new DriverData[128] };
            Thread thread = new Thread(service.Run) { IsBackground = true };

            using (CreateSimulatorMap(sample))
            {
                thread.Start();
                WaitUntil(() => { lock (depths) return depths.Count == 1; });
            }
            // The service waits in its first sample's handler: no one else may hold the map now.
            Assert.Throws<FileNotFoundException>(() => MemoryMappedFile.OpenExisting(@"Local\$rFactor2SMMP_Scoring$").Dispose());
            release.Set();
            // Two states means true, then false once the map is gone.
            WaitUntil(() => { lock (states) return states.Count == 2; });
            using (CreateSimulatorMap(sample))
            {
                WaitUntil(() => { lock (depths) return depths.Count > 1; });
            }
            WaitUntil(() => { lock (states) return states.Count == 4; });
            service.Terminated = true;

            Assert.True(thread.Join(5000));
            lock (states) Assert.Equal(new List<bool> { true, false, true, false }, states);
            // An equal depth at the first and last sample means a retry after a lost map adds no
            // stack frames.
            lock (depths) Assert.Equal(depths[0], depths[depths.Count - 1]);
        }
    }
}
