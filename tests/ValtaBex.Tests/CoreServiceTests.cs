using System.Collections.Generic;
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
            byte[] bytes = new byte[64];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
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
            sample.DriverData[1] = new DriverData { CarSpeed = -1f, Place = 2, Position = new Vector3 { X = 1f, Y = 2f, Z = 3f }, DriverInfo = new DriverInfo { Name = Padded("Jonas Keller") } };

            using (CreateSimulatorMap(sample))
            {
                // Run retries 3 s after a missing map, so the first sample comes within that pause.
                for (int wait = 0; wait < 100; wait++)
                {
                    lock (samples) if (samples.Count >= 5) break;
                    Thread.Sleep(100);
                }
                service.Terminated = true;
                thread.Join(2000);
            }

            lock (samples)
            {
                Assert.True(samples.Count >= 5);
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
            lock (states) Assert.Equal(new List<bool> { true }, states);
            Assert.True(service.get_raceroom_state());
        }
    }
}
