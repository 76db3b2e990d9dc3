using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using ValtaBex.Core.Data;

namespace ValtaBex.Core
{
    public delegate void DataSyncDelegate(object sender, Shared data);
    public delegate void RaceroomStateDelegate(object sender, bool state);

    /// <summary>
    /// Polls the simulator's scoring shared memory on the thread that calls Run. Each sample goes
    /// to DataSyncEvent, and connection changes go to RaceroomStateEvent, until Terminated is set.
    /// </summary>
    public class CoreService
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public bool Terminated { get; set; } = false;
        public event DataSyncDelegate DataSyncEvent;
        public event RaceroomStateDelegate RaceroomStateEvent;
        public bool get_raceroom_state()
        {
            return game_on;
        }
        private int m_pollingRate = 0;
        private bool game_on = false;
        private bool start_of_iteration = true;
        public void PollingRate(int pollingRate)
        {
            m_pollingRate = pollingRate;
        }
        public void Run()
        {
            // Each failed pass is retried in this loop, not by calling Run again, so the stack
            // stays flat and Run returns once Terminated is set, with or without the simulator.
            while (!Terminated)
            {
                try
                {
                    do
                    {
                        // OpenExisting throws FileNotFoundException while the simulator has not
                        // created the mapping, and that exception is what signals "game not running".
                        // Exactly the size of Shared is mapped, read-only, and the mapping, view and
                        // reader are released after each read.
                        Shared data;
                        using (var sharedMemoryFile = MemoryMappedFile.OpenExisting(@"Local\$rFactor2SMMP_Scoring$"))
                        using (var sharedMemoryStreamView = sharedMemoryFile.CreateViewStream(0, Marshal.SizeOf(typeof(Shared)), MemoryMappedFileAccess.Read))
                        using (var sharedMemoryReader = new BinaryReader(sharedMemoryStreamView))
                        {
                            sharedMemoryReader.BaseStream.Seek(0, SeekOrigin.Begin);
                            // The struct is read from offset 0 on every pass, so each event carries a
                            // whole sample rather than a partial update.
                            data = MemoryMappedStructureConverter.ReadStruct(sharedMemoryReader.ReadBytes(Marshal.SizeOf(typeof(Shared))));
                        }
                        if (DataSyncEvent != null) DataSyncEvent(this, data);
                        // The state event fires only on a change from off to on, so subscribers get
                        // one notification per connection, not one per sample.
                        if (!game_on)
                        {
                            game_on = true;
                            log.Info("Raceroom Competition Suite found.");
                            RaceroomStateEvent(this, true);
                        }
                        // The pause is in milliseconds and is set through PollingRate. A rate of 0
                        // reads again without waiting.
                        Thread.Sleep(m_pollingRate);
                        // After the first successful pass, later disconnects no longer log the
                        // "Starting Service without Raceroom" message.
                        start_of_iteration = false;
                    } while (!Terminated);

                }
                catch (FileNotFoundException)
                {
                    // On losing the mapping, state-off is reported once. Without a prior connection,
                    // only the very first attempt logs.
                    if (game_on)
                    {
                        game_on = false;
                        log.Info("Raceroom Competition Suite not found!");
                        RaceroomStateEvent(this, false);
                    }
                    else
                    {
                        if (start_of_iteration)
                        {
                            log.Info("Starting Service without Raceroom");
                        }
                    }
                    // Waits 3 s, then the outer loop retries on the same thread. The polling loop
                    // restarts from the top and reopens the mapping.
                    Thread.Sleep(3000);
                }
                catch (IOException)
                {
                    // Same handling as a missing mapping: an IO failure while reading is treated as
                    // the game being gone.
                    if (game_on)
                    {
                        game_on = false;
                        log.Info("Raceroom Competition Suite not found!");
                        RaceroomStateEvent(this, false);
                    }
                    else
                    {
                        if (start_of_iteration)
                        {
                            log.Info("Starting Service without Raceroom");
                        }
                    }
                    Thread.Sleep(3000);
                }
                catch (SocketException)
                {
                    // A socket failure is handled like a missing game: report once, wait 3 s, retry.
                    if (game_on)
                    {
                        game_on = false;
                        log.Info("Raceroom Competition Suite not found!");
                        RaceroomStateEvent(this, false);
                    }
                    else
                    {
                        if (start_of_iteration)
                        {
                            log.Info("Starting Service without Raceroom");
                        }
                    }
                    Thread.Sleep(3000);
                }
                catch (System.Exception ex)
                {
                    // With a debugger attached, the exception surfaces to the debugger. Otherwise it
                    // is logged and the outer loop retries at once, without the 3 s pause.
                    if (Debugger.IsAttached)
                    {
                        throw ex;
                    }
                    log.Error("Fehler in der Kernel!", ex);
                }
            }
        }
    }
}
