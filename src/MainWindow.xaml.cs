/*
 * Records frames from the simulator into text files and replays a chosen recording as a graph and
 * a track map. The constructor starts CoreService on a background thread, whose events reach the
 * UI thread through Dispatcher.Invoke. It also starts DriverService to fetch avatars; when that
 * pass ends, FinishP lists the recordings and load_file opens the first. While recording,
 * RefreshData appends one DataBlock per changed frame, plus start events to a companion _starts
 * file. load_file parses a file back into per-driver series and starts livery downloads. Selecting
 * a driver or data type redraws through get_current_driver and draw_graph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ValtaBex.Controls;
using ValtaBex.Core;
using ValtaBex.Core.Data;
using System.Timers;
using System.Globalization;
using System.Windows.Media.TextFormatting;
using System.Runtime.Remoting.Messaging;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using Path = System.IO.Path;

namespace ValtaBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses which series draw_graph plots and the mouse marker reads. m_datatye has no
        /// initializer, so it starts as speed, the enum's zero value.
        /// </summary>
        private enum current_data_type
        {
            speed,
            distance,
            place
        }

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private CoreService m_coreService;
        private DriverService m_driverService;
        private Thread m_coreThread;
        /// <summary>
        /// Holds whichever DriverService thread was started last: first the avatar pass from the
        /// constructor, then a new livery pass on every load_file.
        /// </summary>
        private Thread m_driverThread;
        /// <summary>
        /// Latest frame handed to RefreshData; only its ControlType is read back.
        /// </summary>
        private Shared m_Data;
        /// <summary>
        /// Last frame that differed from the one before it. RefreshData compares against it to skip
        /// repeated frames, to notice a car leaving standstill and to notice StartLights going from
        /// 5 to 6.
        /// </summary>
        private Shared m_oldData;

        /// <summary>
        /// True between the two presses of the record button. RefreshData writes blocks only while
        /// it is set.
        /// </summary>
        private bool m_analyse = false;
        private List<string> m_files;
        /// <summary>
        /// Per-driver series parsed from the selected recording. load_file replaces it with a new
        /// list, and the livery pass reads that same list.
        /// </summary>
        private List<raceroom_driver> m_driverlist;

        /// <summary>
        /// Gates the record button. It is true only while ControlType is 0 or 3 and
        /// m_record_possible holds.
        /// </summary>
        private bool m_ready_for_record = false;
        /// <summary>
        /// True while the first car in the frame reports a speed other than -1. It also switches
        /// the blinking record indicator.
        /// </summary>
        private bool m_record_possible = false;

        private Driver_control m_active_driver;
        private File_control m_active_file;
        /// <summary>
        /// Passed to CoreService only in the constructor, so later changes here do not reach the
        /// running loop.
        /// </summary>
        private int m_pollingRate = 40;  // Pollen nur alle 40ms, da sonst viel zu viel falsches Zeugs kommt
        /// <summary>
        /// Taken from the frame each time recording is possible, and used in the name of the next
        /// recording file.
        /// </summary>
        private string m_trackname;
        /// <summary>
        /// Full path of the recording being written. It and m_fileName_starts are set when
        /// recording starts and are appended to by RefreshData.
        /// </summary>
        private string m_fileName = "";
        private string m_fileName_starts = "";
        /// <summary>
        /// Entries read from Config\User_IDs.csv. They form the avatar download list and the source
        /// of team names.
        /// </summary>
        private List<Driver> m_drivers;
        /// <summary>
        /// These three elements are created once and only moved, so each canvas holds at most one
        /// of each.
        /// </summary>
        private Rectangle m_positon_marker_rect = new Rectangle();
        private Label l_driver_name = new Label();
        private Label l_value = new Label();
        /// <summary>
        /// One ellipse per driver name for the track map, kept across mouse moves and redraws.
        /// draw_graph clears the canvas but not this list, and the mouse handler adds missing
        /// ellipses back.
        /// </summary>
        private List<KeyValuePair<string, Ellipse>> m_drivers_on_track;
        /// <summary>
        /// Driver name paired with start time minus lights-off time in milliseconds. A negative
        /// value means the car moved before the lights went off.
        /// </summary>
        private List<KeyValuePair<string, long>> m_startDelays = new List<KeyValuePair<string, long>>();
        private List<KeyValuePair<string,float>> m_oldSpeed = new List<KeyValuePair<string,float>>();
        /// <summary>
        /// Copy of the selected driver's entry. Because it is a struct copy, its lists are the same
        /// objects as those in m_driverlist.
        /// </summary>
        private raceroom_driver m_current_driver;
        private current_data_type m_datatye;
        /// <summary>
        /// Taken for the whole of RefreshData and released in its finally block.
        /// </summary>
        private static Mutex main_mutex = new Mutex();

        /// <summary>
        /// Slider-driven settings: the dot size on the track map, and the speed and distance
        /// thresholds above which values are drawn in color_red.
        /// </summary>
        private int m_config_line_thickness = 1;
        private int m_config_max_value_speed = 120;
        private int m_config_max_value_dist = 60;

        /// <summary>
        /// While true, its initial value, the distance graph shows the straight-line gap to the car
        /// ahead. When false, it shows the lap-distance difference with its jump filter.
        /// </summary>
        private bool m_vector_for_distance = true;

        public MainWindow()
        {
            InitializeComponent();
            // The progress overlay stays up until the avatar pass reports that it has finished.
            grd_progress.Visibility = Visibility.Visible;
            m_files = new List<string>();
            m_drivers_on_track = new List<KeyValuePair<string, Ellipse>>();
            // The sliders and their labels start from the configured defaults.
            slider_value.Value = m_config_max_value_speed;
            slider_thickness.Value = m_config_line_thickness;
            lbl_slider_thickness.Content = m_config_line_thickness;
            lbl_slider_value.Content = m_config_max_value_speed;
            m_coreService = new CoreService();
            // Set before the thread starts, so the very first sleep already uses 40 ms.
            m_coreService.PollingRate(m_pollingRate);
            m_coreService.DataSyncEvent += DataRefreshed;            //EventHandler
            m_coreService.RaceroomStateEvent += StateRefresh;
            // The polling thread starts once both handlers are attached. It is a background
            // thread, so closing the window ends the process even while it waits for the game.
            m_coreThread = new Thread(m_coreService.Run);
            m_coreThread.IsBackground = true;
            m_coreThread.Start();
            // Must run before DriverService receives m_drivers, which is null until this call.
            load_driver_infos();
            m_driverService = new DriverService();
            m_driverService.drivers = m_drivers;
            log.Error("Driver count: " + m_drivers.Count.ToString());
            m_driverThread = new Thread(m_driverService.downloadDriverInfo);
            // Both handlers are attached before Start, so the first progress event already has a
            // subscriber.
            m_driverService.UpdateFinishedEvent += FinishCreate;
            m_driverService.UpdateUIEvent += UpdateUI;
            // This thread is not marked as background, unlike the polling thread, so the process
            // keeps running until its loop ends.
            m_driverThread.Start();
        }
        /// <summary>
        /// Finalizer. Window_Closing already sets the same flag when the window closes.
        /// </summary>
        ~MainWindow()
        {
            m_coreService.Terminated = true;
        }

        /// <summary>
        /// Called on the polling thread. Invoke blocks until RefreshData has run on the UI thread,
        /// so the next read waits until this frame has been handled.
        /// </summary>
        private void DataRefreshed(object sender, Shared data)
        {
            log.Info("Start refreshing data");
            this.Dispatcher.Invoke(DispatcherPriority.Send, new DataSyncDelegate(RefreshData), sender, data);
            log.Info("refreshing data finished");
        }
        /// <summary>
        /// Passes the game-found flag to the UI thread in the same blocking way.
        /// </summary>
        private void StateRefresh(object sender, bool state)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send, new RaceroomStateDelegate(RaceroomState), sender, state);
        }
        /// <summary>
        /// Called on the download thread. FinishP runs on the UI thread, so it can't start while
        /// load_file is still running there.
        /// </summary>
        private void FinishCreate(object sender, dl_type type)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send, new UpdateFinishedDelegate(FinishP), sender, type);
        }
        /// <summary>
        /// When avatars are done, the overlay is hidden and the recordings list is built, which
        /// loads the first recording. When liveries are done, the driver list gets its avatars and,
        /// for a recording with drivers, the current driver is redrawn and its livery shown.
        /// </summary>
        private void FinishP(object sender, dl_type type)
        {
            if (type == dl_type.driver_avatars)
            {
                grd_progress.Visibility = Visibility.Hidden;
                load_Files();
                log.Error("Finish update drivers");
            } else if (type == dl_type.driver_livery)
            {
                grd_progress.Visibility = Visibility.Hidden;
                load_driver_avatars();
                // By this point load_file has returned and, for a non-empty list, has set
                // m_active_driver, which both calls below read.
                if (m_driverlist.Count > 0)
                {
                    get_current_driver();
                    switch_driver_Info();
                }
            }
        }

        private void UpdateUI(object sender, string driver, dl_type type)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUIDelegate(UpdateP), sender, driver, type);
        }
        /// <summary>
        /// Adds an equal share per driver using integer division: 3 drivers add 33 each and end at
        /// 99, and 7 drivers add 14 each and end at 98. For the avatar pass the event comes from
        /// inside the loop over m_drivers, so that count is never zero here.
        /// </summary>
        private void UpdateP(object sender, string driver, dl_type type)
        {
            if (type == dl_type.driver_avatars)
            {
                int val = 100 / m_drivers.Count;
                prgrss.Value = prgrss.Value + val;
                lblStep.Content = "Lade " + driver;
                log.Error("Update driver: " + driver);
            } else if (type == dl_type.driver_livery)
            {
                int val = 100 / m_driverlist.Count;
                prgrss.Value = prgrss.Value + val;
                lblStep.Content = "Lade Livery für " + driver;
            }
        }


        /// <summary>
        /// Re-reads each entry's avatar file. It is called after the livery pass, once the driver
        /// entries of the loaded recording exist.
        /// </summary>
        private void load_driver_avatars()
        {
            foreach (Driver_control d in stk_driver.Children)
            {
                d.load_Avatar();
            }
        }

        /// <summary>
        /// Fills the detail panel for m_active_driver with its avatar, livery, name, team and
        /// jump-start notice. It expects m_active_driver to be set, and reads m_startDelays from
        /// the last load_file.
        /// </summary>
        private async void switch_driver_Info()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The same path DriverService writes avatars to. Without the file, the avatar image is
            // hidden.
            if (File.Exists(Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars\\" + m_active_driver.DriverName + ".jpg")))
            {
                //Driver Avatar
                BitmapImage myImageSource = new BitmapImage();
                myImageSource.BeginInit();
                Uri uri = new Uri(new Uri("file://"), Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars\\" + m_active_driver.DriverName + ".jpg"));
                myImageSource.UriSource = uri;
                myImageSource.EndInit();
                img_driver_avatar.Source = myImageSource;
                img_driver_avatar.Visibility = Visibility.Visible;
            }
            else
            {
                // user image default
                img_driver_avatar.Visibility = Visibility.Hidden;
            }
            // driver livery
            string liveryToWork = Path.Combine(appDataPath, "Replay_Analyser\\DriverLiverys\\" + m_active_driver.DriverName + "-" + m_active_driver.Livery.ToString() + ".png");
            // The name "<driver>-<livery>.png" uses the Livery on the entry, which load_file
            // copies from the driver's first parsed sample.
            if (File.Exists(liveryToWork))
            {
                // A loading error is logged and leaves the previous picture in place.
                try
                {
                    BitmapImage liveryImageSource = new BitmapImage();
                    liveryImageSource.BeginInit();
                    Uri liveryUri = new Uri(new Uri("file://"),liveryToWork);
                    liveryImageSource.UriSource = liveryUri;
                    liveryImageSource.EndInit();
                    img_driver_livery.Source = liveryImageSource;
                    img_driver_livery.Visibility = Visibility.Visible;
                }catch(Exception )
                {
                    log.Error("Livery exisitiert nicht: " + liveryToWork);
                }
            }
            else
            {
               // The picture is cleared too, so resizing the window can't show the previous livery.
               img_driver_livery.Source = null;
               img_driver_livery.Visibility = Visibility.Hidden;
            }
            lbl_driver_name.Content = m_active_driver.DriverName.ToUpper();
            // Team suchen; a driver not in the list shows no team
            lbl_team_name.Content = "";
            // Every entry is checked, so if the CSV lists a name twice, the team of the last entry
            // is shown.
            foreach(var driver in m_drivers)
            {
                if (driver.Name == m_active_driver.DriverName)
                {
                    lbl_team_name.Content = driver.Team.ToUpper();
                }
            }
            // Jumpstart; hidden unless this driver's own start entry is negative
            lbl_jumpstart.Visibility = Visibility.Hidden;
            img_jumpstart.Visibility = Visibility.Hidden;
            // A negative delay is shown in seconds, formatted in the current culture: -250 ms
            // becomes "JUMPSTART: -0.250 sec".
            if (m_startDelays.Count > 0)
            {
                foreach (var entry in m_startDelays)
                {
                    if (entry.Key == m_active_driver.DriverName)
                    {
                        //We found the driver
                        long startdelay = entry.Value;
                        if (startdelay < 0)
                        {
                            float tmpValue = (float)(startdelay/ (float)1000);
                            lbl_jumpstart.Content = "JUMPSTART: " + tmpValue.ToString("0.000") + " sec";
                            lbl_jumpstart.Visibility = Visibility.Visible;
                            img_jumpstart.Visibility = Visibility.Visible;
                        } else
                        {
                            lbl_jumpstart.Visibility = Visibility.Hidden;
                            img_jumpstart.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads Config\User_IDs.csv relative to the working directory. Only lines with exactly
        /// three comma-separated fields become drivers: "a,b,c" is kept, while "a,b" and "a,b,c,d"
        /// are skipped. A missing file leaves the list empty.
        /// </summary>
        private void load_driver_infos()
        {
            m_drivers = new List<Driver>();
            if (File.Exists("Config\\User_IDs.csv"))
            {
                using (System.IO.StreamReader sr = new StreamReader("Config\\User_IDs.csv"))
                {
                    string tmp_str;
                    while ((tmp_str = sr.ReadLine()) != null)
                    {
                        string[] tmp_strs = tmp_str.Split(',');
                        if (tmp_strs.Length == 3)
                        {
                            m_drivers.Add(new Driver(tmp_strs[0], tmp_strs[1], tmp_strs[2]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for every frame the polling loop reads. It first tracks whether
        /// the first car has usable data. Then, for frames that differ from the last one, it
        /// updates the record button and, while recording, appends the frame.
        /// </summary>
        private void RefreshData(object sender, Shared data)
        {
            try
            {
                main_mutex.WaitOne();

                m_Data = data;
                if (data.DriverData.Length > 0)
                {
                    // A speed of -1 on the first car means there is no usable car data. Only a
                    // change in either direction toggles the indicator, so this runs once per
                    // transition, not once per frame.
                    if (data.DriverData[0].CarSpeed != -1 && m_record_possible == false)
                    {
                        m_record_possible = true;
                        btn_record_data_bg.Visibility = Visibility.Visible;
                        var fadeOutAnimation = new DoubleAnimation
                        {
                            To = 0.0,
                            Duration = TimeSpan.Zero // Keine Animationsdauer
                        };

                        var fadeInAnimation = new DoubleAnimation
                        {
                            To = 1.0,
                            Duration = TimeSpan.Zero, // Keine Animationsdauer
                            BeginTime = TimeSpan.FromSeconds(0.5) // Startet nach 0.5 Sekunden
                        };
                        // Opacity drops to 0 at the start of each 1 s cycle and returns to 1 after
                        // 0.5 s, so the indicator blinks once per second.
                        var blinkingAnimation = new Storyboard
                        {
                            Duration = TimeSpan.FromSeconds(1), // Call animation every 1 sec
                            RepeatBehavior = RepeatBehavior.Forever // Repeat forever
                        };
                        Storyboard.SetTarget(fadeOutAnimation, btn_record_data_bg);
                        Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath(OpacityProperty));
                        blinkingAnimation.Children.Add(fadeOutAnimation);
                        Storyboard.SetTarget(fadeInAnimation, btn_record_data_bg);
                        Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath(OpacityProperty));
                        blinkingAnimation.Children.Add(fadeInAnimation);
                        btn_record_data_bg.BeginStoryboard(blinkingAnimation);
                    }
                    else if (data.DriverData[0].CarSpeed == -1 && m_record_possible == true)
                    {
                        m_record_possible = false;
                        btn_record_data_bg.Visibility = Visibility.Hidden;
                    }
                }
                // Frames equal to the last handled one are skipped completely, and only differing
                // frames become m_oldData.
                if (!data.Equals(m_oldData))
                {
                    // Test if ready to analyse
                    if (m_Data.ControlType == 3 || m_Data.ControlType == 0)
                    {
                        // Recording is offered only for ControlType 0 or 3 with usable car data.
                        // The track name is refreshed each time, so the file is named after the
                        // current track.
                        if (m_record_possible)
                        {
                            m_trackname = Trim(data.TrackName);
                            btn_start_record.Opacity = 1;
                            m_ready_for_record = true;

                        }
                        else
                        {
                            btn_start_record.Opacity = 0.2;
                            m_ready_for_record = false;
                        }
                    }
                    else
                    {
                        btn_start_record.Opacity = 0.2;
                        m_ready_for_record = false;
                    }

                    //Record data
                    if (m_analyse)
                    {
                        // Frames in which the first car has no usable data are not written.
                        if (data.DriverData.Length > 0 && (data.DriverData[0].CarSpeed != -1))
                        {
                            // A block starts with "DataBlock: <Unix ms>" and holds one " Driver:
                            // <name>{" section per car, with eight value lines in a fixed order.
                            // load_file depends on that order and on these prefixes.
                            long timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                            string datablock = "DataBlock: " + timestamp.ToString() + "\r\n{\r\n";
                            // Positions and distance are written with a decimal comma, as load_file reads
                            // them, whatever the machine's culture.
                            NumberFormatInfo posFormatter = new NumberFormatInfo { NumberDecimalSeparator = "," };
                            for (int i = 0; i < data.NumCars; i++)
                            {
                                // Start events are written to the _starts file only outside
                                // replays.
                                if (data.GameInReplay == 0)
                                {
                                    // Jumpstart ?
                                    if (Math.Round(m_oldData.DriverData[i].CarSpeed, 0) == 0 && Math.Round(data.DriverData[i].CarSpeed, 0) > 0)
                                    {
                                        // Written when a car's speed, rounded to a whole number,
                                        // goes from 0 to above 0, for example 0.3 and then 0.7.
                                        // The line reads "<name>: <Unix ms>", and each later
                                        // restart writes another line.
                                        string startstring = Trim(data.DriverData[i].DriverInfo.Name) + ": " + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
                                        using (StreamWriter streamWriter = File.AppendText(m_fileName_starts))
                                        {
                                            streamWriter.WriteLine(startstring);
                                        }
                                    }
                                    // StartLights changing from 5 to 6 writes "Lights off: <Unix
                                    // ms>". This check sits inside the per-car loop, so that frame
                                    // writes the line once per car; load_file uses the first one.
                                    if(m_oldData.StartLights == 5 && data.StartLights == 6)
                                    {
                                        string startstring = "Lights off: " + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
                                        using (StreamWriter streamWriter = File.AppendText(m_fileName_starts))
                                        {
                                            streamWriter.WriteLine(startstring);
                                        }
                                    }
                                }
                                // The name comes from the byte field through Trim. Speed, written
                                // next, is the raw value times 3.6, with a decimal point in every
                                // culture, which is how load_file parses it.
                                datablock += " Driver: " + Trim(data.DriverData[i].DriverInfo.Name) + "{\r\n";
                                // Velocity
                                datablock += "  Speed: " + (data.DriverData[i].CarSpeed * 3.6f).ToString("0.0",CultureInfo.InvariantCulture) + "\r\n";
                                datablock += "  Place: " + data.DriverData[i].Place.ToString() + "\r\n";
                                // Position
                                datablock += "  Position X: " + data.DriverData[i].Position.X.ToString(posFormatter) + "\r\n";
                                datablock += "  Position Y: " + data.DriverData[i].Position.Y.ToString(posFormatter) + "\r\n";
                                datablock += "  Position Z: " + data.DriverData[i].Position.Z.ToString(posFormatter) + "\r\n";
                                datablock += "  LapDistance: " + data.DriverData[i].LapDistance.ToString(posFormatter) + "\r\n";
                                // Livery ID
                                datablock += "  Livery: " + data.DriverData[i].DriverInfo.LiveryId.ToString() + "\r\n";
                                datablock += " }\r\n";
                            }
                            datablock += "}";
                            // The file is opened, appended to and closed for every frame.
                            using (StreamWriter streamWriter = File.AppendText(m_fileName))
                            {
                                streamWriter.WriteLine(datablock);
                            }
                        }
                    }

                    // Updated only here, so m_oldData is always the last differing frame.
                    m_oldData = data;
                }
            }
            catch (Exception ex)
            {
                // Any error while handling a frame is logged and the frame is dropped. The mutex
                // is still released below.
                log.Error("Fehler beim Aufzeichnen der Daten: " + ex.Message);
            }
            finally
            {
                main_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Shows the game-found flag: full opacity and the ready marker when found, opacity 0.1
        /// without the marker otherwise.
        /// </summary>
        private void RaceroomState(object sender, bool state)
        {
            if (state)
            {
                img_raceroom_ready.Opacity = 1.0;
                rect_raceroom_ready.Visibility = Visibility.Visible;
            } else
            {
                img_raceroom_ready.Opacity = 0.1;
                rect_raceroom_ready.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and keeps the text before the first NUL, so "Abc\0\0" gives
        /// "Abc". With no NUL, IndexOf returns -1, Max turns that into 0, and the result is empty.
        /// </summary>
        public string Trim(byte[] input)
        {
            var result = Encoding.UTF8.GetString(input);
            return result.Substring(0, Math.Max(0, result.IndexOf('\0')));
        }

        /// <summary>
        /// Rebuilds the recordings list from &lt;AppData&gt;\Replay_Analyser\Files and hides the
        /// menu when the folder is missing or empty. Only names of the form
        /// "&lt;track&gt;_&lt;ddMMyyHHmmss&gt;.jsn" get an entry. _starts files split into three
        /// parts and are skipped, as are track names containing '_'.
        /// </summary>
        private void load_Files()
        {
            //Init ComboBox and list of files
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (Directory.Exists(Path.Combine(appDataPath, "Replay_Analyser\\Files")))
            {
                string[] files = Directory.GetFiles(Path.Combine(appDataPath, "Replay_Analyser\\Files"));
                m_files.Clear();
                foreach (string file in files)
                {
                    // Only the part after the last backslash is kept, so m_files holds bare names.
                    string[] file_helper = file.Split('\\');
                    if (file_helper.Length > 0)
                    {
                        m_files.Add(file_helper[file_helper.Length - 1]);
                    }
                }
                if (m_files.Count == 0)
                {
                    hide_menu();
                } else
                {
                    show_menu();
                }
                stk_files.Children.Clear();
                bool first = true;
                int id = 0;
                foreach (var file in m_files)
                {
                    string[] tmp_strs = file.Split('_');
                    if (tmp_strs.Length == 2)
                    {
                        // The first ten digits after '_' become "dd.MM.yy HH:mm"; the seconds and
                        // the extension are dropped.
                        string datetime_string = tmp_strs[1].Substring(0, 2) + "." + tmp_strs[1].Substring(2, 2) + "." + tmp_strs[1].Substring(4, 2) + " " + tmp_strs[1].Substring(6, 2) + ":" + tmp_strs[1].Substring(8, 2);
                        File_control new_file = new File_control(tmp_strs[0], datetime_string, id, file);
                        id++;
                        new_file.ClickEvent += File_Clicked;
                        // The first valid entry is made active and loaded before it is added to
                        // the panel; load_file only needs m_active_file.
                        if (first)
                        {
                            first = false;
                            new_file.set_active(true);
                            m_active_file = new_file;
                            load_file();
                        }
                        stk_files.Children.Add(new_file);
                    }
                }
            }
            else
            {
                hide_menu();
            }
        }

        /// <summary>
        /// Activates the clicked entry, switches off every other one by ID, and loads its
        /// recording.
        /// </summary>
        private void File_Clicked(object sender)
        {
            m_active_file = (File_control)sender;
            m_active_file.set_active(true);
            foreach (File_control file in stk_files.Children)
            {
                if (file.ID != m_active_file.ID)
                {
                    file.set_active(false);
                }
            }
            load_file();
        }



        /// <summary>
        /// Loads m_active_file in two steps: first the start delays from its _starts file, then the
        /// frames into m_driverlist. It then starts the livery pass and rebuilds the driver list,
        /// activating and drawing the first driver.
        /// </summary>
        private void load_file()
        {
            // Reset on every call, so delays from the previous recording never carry over.
            long lightsOffTime = 0;
            bool hasLightsOff = false;
            m_startDelays.Clear();
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Derived the same way as in the recorder: "T_x.jsn" becomes "T_x_starts.jsn".
                string startFile = Path.Combine(appDataPath, "Replay_Analyser\\Files\\"+m_active_file.File.Replace(".jsn","")+"_starts.jsn");
                if (File.Exists(startFile))
                {
                    // Lines end in "\r\n", so splitting on '\r' leaves a leading '\n' that Trim
                    // removes. Each line "<name>: <ms>" splits on ':' into two parts; a line whose
                    // name contains another ':' is skipped.
                    string[] startFileMap = File.ReadAllText(startFile).Split('\r');
                    foreach( string startlineSplit in startFileMap )
                    {
                        string[] driver_start = startlineSplit.Split(':');
                        if (driver_start.Length == 2)
                        {
                            string driverName = driver_start[0].Trim();
                            string startTime = driver_start[1].Trim();
                            // This first pass only looks for the first lights-off time.
                            if (driverName == "Lights off")
                            {
                                lightsOffTime = Convert.ToInt64(startTime);
                                hasLightsOff = true;
                                break;
                            }
                        }
                    }
                    if (hasLightsOff)
                    {
                        foreach (string startlineSplit in startFileMap)
                        {
                            string[] driver_start = startlineSplit.Split(':');
                            if (driver_start.Length == 2)
                            {
                                string driverName = driver_start[0].Trim();
                                string startTime = driver_start[1].Trim();
                                if (driverName != "Lights off")
                                {
                                    // Only a driver's first start line counts, and the delay is
                                    // start minus lights off. With lights off at 10000 ms, a start
                                    // at 9800 gives -200 (a jump start) and a start at 10350 gives
                                    // 350.
                                    bool found = false;
                                    foreach (var driver in m_startDelays)
                                    {
                                        if (driver.Key == driverName)
                                        {
                                            found = true; break;
                                        }
                                    }
                                    if (!found)
                                    {
                                        m_startDelays.Add(new KeyValuePair<string, long>(driverName, Convert.ToInt64(startTime) - lightsOffTime));
                                    }
                                }
                            }
                        }
                    }
                }
                // Anyway, Load the race file.
                string[] split;
                string fileToWork = Path.Combine(appDataPath, "Replay_Analyser\\Files\\" + m_active_file.File);
                string mapFile = "";
                // A new list on every call, so previously parsed series are dropped.
                m_driverlist = new List<raceroom_driver>();
                if (File.Exists(fileToWork))
                {
                    mapFile = File.ReadAllText(fileToWork);
                }
                if (mapFile != "")
                {
                    split = new string[] { "DataBlock: " };
                    // Splitting on "DataBlock: " leaves an empty first piece, which is skipped
                    // below, and one piece per frame.
                    string[] entities = mapFile.Split(split, StringSplitOptions.None);
                    string timeReference = "-1";
                    // Speed and place are read with a decimal point, and positions and distance
                    // with a comma, matching the separators RefreshData writes.
                    NumberFormatInfo speedFormatter = new NumberFormatInfo();
                    speedFormatter.NumberDecimalSeparator = ".";
                    NumberFormatInfo posFormatter = new NumberFormatInfo();
                    posFormatter.NumberDecimalSeparator = ",";
                    foreach (string entity in entities)
                    {
                        if (entity != "")
                        {
                            split = new string[] { "Driver: " };
                            string[] drivers = entity.Split(split, StringSplitOptions.None);
                            if (drivers.Length > 0)
                            {
                                // The text before the first '{' is the block's Unix time. The
                                // first block sets the reference and gets time 0; later blocks get
                                // milliseconds since it, for example 5040 - 5000 = 40. A
                                // non-numeric time throws into the outer catch, which ends parsing
                                // and skips the livery pass.
                                string blockTime = drivers[0].Split('{')[0].Trim();
                                long time = 0;
                                if (timeReference == "-1")
                                {
                                    timeReference = blockTime;
                                }
                                else
                                {
                                    time = Convert.ToInt64(blockTime) - Convert.ToInt64(timeReference);
                                }
                                // Piece 0 is the block header, and each later piece is one
                                // driver's section.
                                for (int i = 1; i < drivers.Length; i++)
                                {
                                    string[] data = drivers[i].Split('\n');
                                    if (data.Length > 0)
                                    {
                                        string driverName = data[0].Split('{')[0];
                                        bool found = false;
                                        // Entries are struct copies, but their lists are shared
                                        // references, so Add below reaches the entry stored in
                                        // m_driverlist.
                                        foreach (var driver in m_driverlist)
                                        {
                                            if (driver.Name == driverName)
                                            {
                                                found = true;
                                                if (data.Length > 8)
                                                {
                                                    // All values are converted before anything is added,
                                                    // so one bad value drops the whole sample and the
                                                    // four lists stay the same length.
                                                    try
                                                    {
                                                        string posConvX = data[3].Replace("Position X: ", "").Trim();
                                                        string posConvY = data[4].Replace("Position Y: ", "").Trim();
                                                        string posConvZ = data[5].Replace("Position Z: ", "").Trim();

                                                        string speedconv = data[1].Replace("Speed: ", "").Trim();

                                                        string distconv = data[6].Replace("LapDistance: ", "").Trim();

                                                        string placeconv = data[2].Replace("Place: ", "").Trim();

                                                        string livery_id = data[7].Replace("Livery: ", "").Trim();

                                                        raceroom_position newPos = new raceroom_position(time, Convert.ToDouble(posConvX, posFormatter), Convert.ToDouble(posConvY, posFormatter), Convert.ToDouble(posConvZ, posFormatter));
                                                        raceroom_speed newSpeed = new raceroom_speed(time, Convert.ToDouble(speedconv, speedFormatter));
                                                        raceroom_place newPlace = new raceroom_place(time, Convert.ToDouble(placeconv, speedFormatter));
                                                        raceroom_distance newDist = new raceroom_distance(time, Convert.ToDouble(distconv, posFormatter));
                                                        driver.positions.Add(newPos);
                                                        driver.speed.Add(newSpeed);
                                                        driver.place.Add(newPlace);
                                                        driver.distance.Add(newDist);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                       log.Error("Fehler beim Auswerten der Daten: " + ex.Message);
                                                    }
                                                }
                                            }
                                        }
                                        // A new driver's first sample is stored with time 0,
                                        // whatever the block's time, and the livery is taken only
                                        // from this sample. If parsing fails, the driver is still
                                        // added, with empty lists and livery 0.
                                        if (!found)
                                        {
                                            raceroom_driver newDriver = new raceroom_driver();
                                            newDriver.Name = driverName;
                                            newDriver.positions = new List<raceroom_position>();
                                            newDriver.speed = new List<raceroom_speed>();
                                            newDriver.place = new List<raceroom_place>();
                                            newDriver.distance = new List<raceroom_distance>();
                                            if (data.Length > 8)
                                            {
                                                try
                                                {
                                                    string posConvX = data[3].Replace("Position X: ", "").Trim();
                                                    string posConvY = data[4].Replace("Position Y: ", "").Trim();
                                                    string posConvZ = data[5].Replace("Position Z: ", "").Trim();

                                                    string speedconv = data[1].Replace("Speed: ", "").Trim();

                                                    string distconv = data[6].Replace("LapDistance: ", "").Trim();

                                                    string placeconv = data[2].Replace("Place: ", "").Trim();

                                                    string livery_id = data[7].Replace("Livery: ", "").Trim();

                                                    raceroom_position newPos = new raceroom_position(0, Convert.ToDouble(posConvX, posFormatter), Convert.ToDouble(posConvY, posFormatter), Convert.ToDouble(posConvZ, posFormatter));
                                                    raceroom_speed newSpeed = new raceroom_speed(0, Convert.ToDouble(speedconv, speedFormatter));
                                                    raceroom_place newPlace = new raceroom_place(0, Convert.ToDouble(placeconv, speedFormatter));
                                                    raceroom_distance newDist = new raceroom_distance(0, Convert.ToDouble(distconv, posFormatter));
                                                    newDriver.positions.Add(newPos);
                                                    newDriver.speed.Add(newSpeed);
                                                    newDriver.place.Add(newPlace);
                                                    newDriver.distance.Add(newDist);
                                                    newDriver.Livery = Convert.ToInt32(livery_id);
                                                }
                                                catch (Exception ex)
                                                {
                                                    log.Error("Fehler beim Auswerten der Daten: " + ex.Message);
                                                }
                                            }
                                            m_driverlist.Add(newDriver);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Load further infos
                grd_progress.Visibility = Visibility.Visible;
                // Starts the livery pass on the list just parsed. Driver_Liverys is set before
                // Start, which is what the thread reads, and FinishP later hides the overlay
                // again.
                prgrss.Value = 0;
                lblStep.Content = "LADE LIVERYS...";
                m_driverThread = new Thread(m_driverService.loadDriverLiverys);
                m_driverService.Driver_Liverys = m_driverlist;
                m_driverThread.Start();
            }
            catch (Exception ex)
            {
                log.Error("Fehler beim Auswerten der Daten: " + ex.Message);
            }
            // Driver_List
            if (m_driverlist.Count > 0)
            {
                // Cleared and rebuilt only when drivers were parsed, so an empty recording leaves
                // the previous driver list on screen.
                stk_driver.Children.Clear();
                bool first = true;
                foreach (var driver in m_driverlist)
                {
                    Driver_control new_driver = new Driver_control(driver.Name);
                    new_driver.Livery = driver.Livery;
                    new_driver.ClickEvent += Driver_Clicked;
                    // The first driver becomes active and is drawn and shown before its entry
                    // joins the panel; both calls work only from m_active_driver's name.
                    if (first)
                    {
                        first = false;
                        new_driver.set_active(true);
                        m_active_driver = new_driver;
                        get_current_driver();
                        switch_driver_Info();
                    }
                    // The jump-start marker needs a lights-off line and a negative delay for this
                    // driver.
                    if (hasLightsOff && m_startDelays.Count > 0)
                    {
                        foreach(var delay in m_startDelays)
                        {
                            if (delay.Key == driver.Name)
                            {
                                if (delay.Value < 0)
                                {
                                    new_driver.setJumpStart(true);
                                }
                            }
                        }
                    }
                    stk_driver.Children.Add(new_driver);
                }
            }
        }
        /// <summary>
        /// Activates the clicked entry and switches off the entries with other names. It then
        /// redraws the graph and refills the detail panel.
        /// </summary>
        private void Driver_Clicked(object sender)
        {
            m_active_driver = (Driver_control)sender;
            m_active_driver.set_active(true);
            foreach (Driver_control driver in stk_driver.Children)
            {
                if (driver.DriverName != m_active_driver.DriverName)
                {
                    driver.set_active(false);
                }
            }
            get_current_driver();
            switch_driver_Info();
        }

        /// <summary>
        /// Reloads m_active_file, which File_Clicked or load_Files has set.
        /// </summary>
        private void cmb_files_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            load_file();
        }
        /// <summary>
        /// Ends CoreService's loop; its thread is a background thread in any case.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_coreService.Terminated = true;
        }

        /// <summary>
        /// Sample types whose Time is milliseconds since the recording's first block, except for
        /// each driver's first sample, which has 0.
        /// </summary>
        public struct raceroom_position
        {
            public raceroom_position(long t, double px, double py, double pz)
            {
                Time = t;
                PosX = px;
                PosY = py;
                PosZ = pz;
            }
            public long Time { get; set; }
            public double PosX { get; set; }
            public double PosY { get; set; }
            public double PosZ { get; set; }

        }

        public struct raceroom_speed
        {
            public raceroom_speed(long t, double s)
            {
                Time = t;
                Speed = s;
            }
            public long Time { get; set; }
            public double Speed { get; set; }
        }

        public struct raceroom_distance
        {
            public raceroom_distance(long t, double dist)
            {
                Time = t;
                Distance = dist;
            }
            public long Time { get; set; }
            public double Distance { get; set; }
        }

        public struct raceroom_place
        {
            public raceroom_place(long t, double p)
            {
                Time = t;
                Place = p;
            }
            public long Time { get; set; }
            public double Place { get; set; }
        }
        /// <summary>
        /// One driver's parsed series. Its four lists are filled in step, one entry per parsed
        /// sample, so index i refers to the same sample in all of them.
        /// </summary>
        public struct raceroom_driver
        {
            public string Name { get; set; }
            public int Livery { get; set; }
            public List<raceroom_position> positions { get; set; }
            public List<raceroom_speed> speed { get; set; }
            public List<raceroom_distance> distance { get; set; }
            public List<raceroom_place> place { get; set; }
        }

        /// <summary>
        /// Finds the active driver in m_driverlist by exact name and draws it. With no match,
        /// m_current_driver keeps its previous value and nothing is redrawn.
        /// </summary>
        private void get_current_driver()
        {
            bool found = false;
            foreach (var driver in m_driverlist)
            {
                if (driver.Name == m_active_driver.DriverName)
                {
                    m_current_driver = driver;
                    found = true;
                }
            }
            if (found)
            {
                draw_graph(m_current_driver);
            }
        }

        /// <summary>
        /// Clears and redraws the graph for m_datatye and the track map for driver. Each sample
        /// gets one pixel column starting at x = 5. Its value v is scaled between the series' min
        /// and max as y = 400 - 0.4 * (v - min) / (max - min) * 800 - 5, so min gives 395, max
        /// gives 75 and a flat series gives 235. Example: with min 0 and max 200, v 100 gives 235.
        /// </summary>
        private void draw_graph(raceroom_driver driver)
        {
            // start with data plot
            cnv_drawing_area.Children.Clear();
            int test_x = 5;
            int test_y = 5;
            float max_data_value = 0;
            float min_data_value = 0;
            float dist_data_value = 0;
            List<float> list_x_nm = new List<float>();
            List<float> list_y_nm = new List<float>();
            Color color_red = (Color)ColorConverter.ConvertFromString("#d92845");
            Color color_accent = (Color)ColorConverter.ConvertFromString("#DDDDDD");
            Color color_details = (Color)ColorConverter.ConvertFromString("#333F7A");
            Color white = (Color)ColorConverter.ConvertFromString("#FFFFFF");
            List<KeyValuePair<float,float>> distance_values = new List<KeyValuePair<float,float>>();   // Time, Dist
            if (m_datatye == current_data_type.speed)
            {
                // The first sample sets both bounds, so the zero speeds of a standing start count
                // as the minimum.
                bool first_value = true;
                foreach (raceroom_speed v in driver.speed) 
                {
                    double convValue = v.Speed;
                    if (first_value)
                    {
                        first_value = false;
                        max_data_value = (float)convValue;
                        min_data_value = (float)convValue;
                    } else if (max_data_value < (float)convValue)
                    {
                        max_data_value = (float)convValue;
                    } else if (min_data_value > (float)convValue)
                    {
                        min_data_value = (float)convValue;
                    }
                }
                dist_data_value = max_data_value - min_data_value;
                int time_counter = 0;
                foreach (raceroom_speed v in driver.speed)
                {
                    time_counter++;
                    float convValue = (float)v.Speed - min_data_value;
                    // A time label goes under the first sample and every 100th, in seconds with
                    // one decimal: 12340 ms shows "12.3".
                    if (time_counter % 100 == 0 || time_counter == 1)
                    {
                        Label time_label = new Label();
                        time_label.Content = (v.Time / 1000f).ToString("0.0");
                        time_label.FontFamily = new FontFamily("Norwester");
                        time_label.FontSize = 15;
                        time_label.Foreground = new SolidColorBrush(color_details);
                        Canvas.SetBottom(time_label, 5);
                        Canvas.SetLeft(time_label, test_x - 4);
                        cnv_drawing_area.Children.Add(time_label);
                    }
                    list_x_nm.Add(test_x);
                    if (dist_data_value != 0)
                    {
                        list_y_nm.Add(400 - 0.4f * (convValue / dist_data_value * 800f) - test_y);
                    }
                    else
                    {
                        list_y_nm.Add(240f - test_y);
                    }
                    test_x++;
                }
            }
            else if (m_datatye == current_data_type.place)
            {
                foreach (raceroom_place v in driver.place)
                {
                    double convValue = v.Place;
                    // Here both bounds still being 0 stands for "not set yet", so whenever they
                    // are both 0 the next sample sets both.
                    if (max_data_value == 0 && min_data_value == 0)
                    {
                        max_data_value = (float)convValue;
                        min_data_value = (float)convValue;
                    } else if (max_data_value < (float)convValue)
                    {
                        max_data_value = (float)convValue;
                    } else if (min_data_value > (float)convValue)
                    {
                        min_data_value = (float)convValue;
                    }
                }
                dist_data_value = max_data_value - min_data_value;
                int time_counter = 0;
                foreach (raceroom_place v in driver.place)
                {
                    time_counter++;
                    float convValue = (float)v.Place - min_data_value;
                    if (time_counter % 100 == 0 || time_counter == 1)
                    {
                        Label time_label = new Label();
                        time_label.Content = (v.Time / 1000f).ToString("0.0");
                        time_label.FontFamily = new FontFamily("Norwester");
                        time_label.FontSize = 15;
                        time_label.Foreground = new SolidColorBrush(color_details);
                        Canvas.SetBottom(time_label, 5);
                        Canvas.SetLeft(time_label, test_x - 4);
                        cnv_drawing_area.Children.Add(time_label);
                    }
                    list_x_nm.Add(test_x);
                    if (dist_data_value != 0)
                    {
                        list_y_nm.Add(400 - 0.4f * (convValue / dist_data_value * 800f) - test_y);
                    }
                    else
                    {
                        list_y_nm.Add(240f - test_y);
                    }
                    test_x++;
                }
            }
            else if (m_datatye == current_data_type.distance)
            {
                // The car ahead is looked up from m_current_driver, which get_current_driver has
                // set to this same driver before calling.
                raceroom_driver driverInFront = GetdriverInFront();
                if (driverInFront.Name != "NotFound")
                {
                    int pos_counter = 0;
                    foreach (raceroom_distance v in driver.distance) 
                    {
                        // Stops at the shorter of the two series, so both are read at the same
                        // sample index.
                        if (pos_counter >= driverInFront.distance.Count)
                        {
                            break;
                        }
                        if (pos_counter >= driver.distance.Count)
                        {
                            break;
                        }
                        float distDelta = (float)driverInFront.distance[pos_counter].Distance - (float)driver.distance[pos_counter].Distance;
                        float dxDelta = (float)driverInFront.positions[pos_counter].PosX - (float)driver.positions[pos_counter].PosX;
                        float dzDelta = (float)driverInFront.positions[pos_counter].PosZ - (float)driver.positions[pos_counter].PosZ;
                        float dyDelta = (float)driverInFront.positions[pos_counter].PosY - (float)driver.positions[pos_counter].PosY;
                        // Straight-line gap between the two cars: dx 3, dy 0 and dz 4 give 5.
                        double vectorDistance = Math.Sqrt(Math.Pow(dxDelta, 2) + Math.Pow(dzDelta, 2) + Math.Pow(dyDelta, 2));
                        // Sample 0 is skipped in both modes.
                        if (m_vector_for_distance)
                        {
                            //using vector
                            if (pos_counter > 0)
                            {
                                distance_values.Add(new KeyValuePair<float, float>(v.Time, (float)vectorDistance));
                            }
                        } else
                        {
                        // Extra Distance abfrage
                        if (distDelta < 1000 && distDelta > -100 && pos_counter > 0)
                        {
                            // dismiss crazy jumps
                            if (driver.distance[pos_counter].Distance != driver.distance[pos_counter - 1].Distance)
                            {
                                // Kept only when the lap-distance gap lies between -100 and 1000
                                // and this driver's lap distance changed since the previous
                                // sample. An unchanged distance repeats the last kept value
                                // instead.
                                distance_values.Add(new KeyValuePair<float, float>(v.Time, distDelta));
                            }
                            else
                            {
                                if (distance_values.Count > 0)
                                {
                                    distance_values.Add(distance_values[distance_values.Count - 1]);
                                }
                            }
                        }
                        }
                        pos_counter++;
                    }
                    // Bounds use the same "both still 0" test as for places, so a gap of exactly 0
                    // leaves them unset.
                    foreach (var v in distance_values)
                    {
                        if (max_data_value == 0 && min_data_value == 0)
                        {
                            max_data_value = v.Value;
                            min_data_value = v.Value;
                        }
                        else if (max_data_value < v.Value)
                        {
                            max_data_value = v.Value;
                        }
                        else if (min_data_value > v.Value)
                        {
                            min_data_value = v.Value;
                        }
                    }
                    dist_data_value = max_data_value - min_data_value;
                    int time_counter = 0;
                    foreach (var v in distance_values)
                    {
                        time_counter++;
                        float convValue = v.Value - min_data_value;
                        if (time_counter % 100 == 0 || time_counter == 1)
                        {
                            Label time_label = new Label();
                            // v.Key is a float, so this is a float division: 12340 gives "12.3".
                            time_label.Content = (v.Key / 1000).ToString("0.0");
                            time_label.FontFamily = new FontFamily("Norwester");
                            time_label.FontSize = 15;
                            time_label.Foreground = new SolidColorBrush(color_details);
                            Canvas.SetBottom(time_label, 5);
                            Canvas.SetLeft(time_label, test_x - 4);
                            cnv_drawing_area.Children.Add(time_label);
                        }
                        list_x_nm.Add(test_x);
                        if (dist_data_value != 0)
                        {
                            list_y_nm.Add(400 - 0.4f * (convValue / dist_data_value * 800f) - test_y);
                        }
                        else
                        {
                            list_y_nm.Add(240f - test_y);
                        }
                        test_x++;
                    }
                }
            }

            // paint the line
            for (int i = 0; i < list_x_nm.Count - 1; i++)
            {
                // Joins consecutive points with 1-pixel segments, shifted 4 px right and 30 px up.
                // With one point or none, nothing is drawn.
                Line line = new Line();
                line.X1 = list_x_nm[i] + 4;
                line.X2 = list_x_nm[i + 1] + 4;
                line.Y1 = list_y_nm[i] - 30;
                line.Y2 = list_y_nm[i + 1] - 30;
                line.Stroke = new SolidColorBrush(white);
                cnv_drawing_area.Children.Add(line);
            }

            // The first sample equal to the maximum gets a dot and label in color_red. Samples 0,
            // 100, 200 and so on get one whose color depends on the slider threshold. Placing the
            // 10-pixel dot's top at y - 35 centers it on the line drawn at y - 30. pos_counter_2
            // indexes the point lists, which hold one point per plotted sample.
            int pos_counter_2 = 0;
            bool found = false;
            if (m_datatye == current_data_type.speed)
            {
                foreach (raceroom_speed v in driver.speed)
                {
                    // max_data_value was stored as a float from these same values, so this
                    // comparison can match exactly.
                    if ((float)v.Speed == max_data_value && !found)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        circ.Fill = new SolidColorBrush(color_red);
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = ((float)v.Speed).ToString("0.00");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 16;
                        lbl_time_label.Foreground = new SolidColorBrush(color_red);
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                        found = true;
                    }
                    if (pos_counter_2 % 100 == 0)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        // Above m_config_max_value_speed, both the dot and its label use
                        // color_red.
                        if ((float)v.Speed > m_config_max_value_speed)
                        {
                            circ.Fill = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            circ.Fill = new SolidColorBrush(color_accent);
                        }
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = ((float)v.Speed).ToString("0.00");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 16;
                        if ((float)v.Speed > m_config_max_value_speed)
                        {
                            lbl_time_label.Foreground = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            lbl_time_label.Foreground = new SolidColorBrush(color_accent);
                        }
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                    }

                    pos_counter_2++;
                }
            } else if (m_datatye == current_data_type.place)
            {
                // Places have no threshold, so every regular marker uses color_accent and labels
                // show whole numbers.
                foreach (raceroom_place v in driver.place)
                {
                    if ((float)v.Place == max_data_value && !found)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        circ.Fill = new SolidColorBrush(color_red);
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = ((float)v.Place).ToString("0");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 16;
                        lbl_time_label.Foreground = new SolidColorBrush(color_red);
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                        found = true;
                    }
                    if (pos_counter_2 % 100 == 0)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        circ.Fill = new SolidColorBrush(color_accent);
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = ((float)v.Place).ToString("0");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 16;
                        lbl_time_label.Foreground = new SolidColorBrush(color_accent);
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                    }

                    pos_counter_2++;
                }
            }
            else if (m_datatye == current_data_type.distance)
            {
                // distance_values holds exactly the plotted values, so its index matches the point
                // lists.
                foreach (var v in distance_values)
                {
                    if (v.Value == max_data_value && !found)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        circ.Fill = new SolidColorBrush(color_red);
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = v.Value.ToString("0.00");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 14;
                        lbl_time_label.Foreground = new SolidColorBrush(color_red);
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                        found = true;
                    }
                    if (pos_counter_2 % 100 == 0)
                    {
                        Ellipse circ = new Ellipse();
                        circ.Width = 10;
                        circ.Height = 10;
                        if (v.Value > m_config_max_value_dist)
                        {
                            circ.Fill = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            circ.Fill = new SolidColorBrush(color_accent);
                        }
                        Canvas.SetTop(circ, list_y_nm[pos_counter_2] - 35);
                        Canvas.SetLeft(circ, list_x_nm[pos_counter_2]);
                        cnv_drawing_area.Children.Add(circ);

                        Label lbl_time_label = new Label();
                        lbl_time_label.Content = v.Value.ToString("0.00");
                        lbl_time_label.FontFamily = new FontFamily("Rajdhani");
                        lbl_time_label.FontSize = 16;
                        if (v.Value > m_config_max_value_dist)
                        {
                            lbl_time_label.Foreground = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            lbl_time_label.Foreground = new SolidColorBrush(color_accent);
                        }
                        Canvas.SetTop(lbl_time_label, list_y_nm[pos_counter_2] - 35 - 35);
                        Canvas.SetLeft(lbl_time_label, list_x_nm[pos_counter_2] - 10);
                        cnv_drawing_area.Children.Add(lbl_time_label);
                    }

                    pos_counter_2++;
                }
            }

            // Create Gradient
            if (list_x_nm.Count > 0)
            {
                // A faint gradient fill under the curve: a closed figure from (first x, 400) along
                // every point and down to (last x, 400).
                System.Windows.Shapes.Path left_pair = new System.Windows.Shapes.Path();
                PathFigure left = new PathFigure() { StartPoint = new Point(list_x_nm[0], 400) };
                left.IsClosed = true;
                PathSegmentCollection segments = new PathSegmentCollection();
                for (int i = 0; i < list_y_nm.Count - 1; i++)
                {
                    LineSegment seg0 = new LineSegment() { Point = new Point(list_x_nm[i], list_y_nm[i]) };
                    LineSegment seg1 = new LineSegment() { Point = new Point(list_x_nm[i + 1], list_y_nm[i + 1]) };
                    segments.Add(seg0);
                    segments.Add(seg1);
                }
                LineSegment seg2 = new LineSegment() { Point = new Point(list_x_nm[list_x_nm.Count - 1], 400) };
                segments.Add(seg2);
                left.Segments = segments;
                PathFigureCollection figureCollection = new PathFigureCollection();
                figureCollection.Add(left);
                PathGeometry geometry = new PathGeometry();
                geometry.Figures = figureCollection;
                geometry.FillRule = FillRule.Nonzero;
                left_pair.Stretch = Stretch.Fill;
                left_pair.StrokeLineJoin = PenLineJoin.Round;
                left_pair.Fill = new LinearGradientBrush(Color.FromArgb(25, 200, 200, 200), Color.FromArgb(25, 100, 100, 100), Point.Parse("0,0"), Point.Parse("0.2,1"));
                left_pair.StrokeThickness = 2;
                left_pair.Data = geometry;
                cnv_drawing_area.Children.Add(left_pair);
                Canvas.SetLeft(left_pair, 0 + 8);
                Canvas.SetTop(left_pair, 40 + 4);
            }

            // Set width for Scrolling
            if (list_x_nm.Count > 0)
            {
                // Widens the canvas to the last point plus 100 px so the scroll viewer reaches the
                // end. For example, 1000 samples end at x 1004, giving a width of 1104.
                cnv_drawing_area.Width = list_x_nm.Last() + 100;
            }



            // Now paint the driver visualisation
            cnv_track.Children.Clear();
            // The track map is a top-down view built from X and Z. The most negative X and Z
            // become offsets that shift the track to non-negative values, and everything is scaled
            // by 1/3. The offsets start at 0, so positive-only coordinates aren't shifted.
            // Example: a minimum X of -600 gives an offset of 600, so X -600 lands at left 25.
            double offset_track_x = 0;
            double offset_track_y = 0;
            foreach (raceroom_position v in driver.positions)
            {
                if (v.PosX < offset_track_x)
                {
                    offset_track_x = v.PosX;
                }
                if (v.PosZ < offset_track_y)
                {
                    offset_track_y = v.PosZ;
                }
            }
            offset_track_x *= -1;
            offset_track_y *= -1;
            foreach (raceroom_position v in driver.positions)
            {
                Ellipse circ = new Ellipse();
                // Dot size comes from the thickness slider.
                circ.Width = m_config_line_thickness;
                circ.Height = m_config_line_thickness;

                circ.Fill = new SolidColorBrush(white);
                Canvas.SetTop(circ, v.PosZ / 3 + offset_track_y / 3 - 330);
                Canvas.SetLeft(circ, v.PosX / 3 + offset_track_x / 3 + 25);
                cnv_track.Children.Add(circ);
            }
        }

        /// <summary>
        /// Returns the driver ranked just ahead of m_current_driver at the recording's first
        /// sample, or a dummy named "NotFound" with no lists. Only the first place and first lap
        /// distance are read, so one car is chosen for the whole recording. A driver in place 1, or
        /// one without place samples, gets the dummy.
        /// </summary>
        private raceroom_driver GetdriverInFront()
        {
            // return dummy if no driver was found
            int current_place = -1;
            if (m_current_driver.place.Count > 0)
            {
                current_place = Convert.ToInt32(m_current_driver.place[0].Place);
            }
            raceroom_driver dummy_driver = new raceroom_driver();
            dummy_driver.Name = "NotFound";
            bool found = false;
            if (current_place > 1)
            {
                // Both lists are keyed by lap distance and ordered by the comparer passed in. The
                // result is the driver whose key comes just before the current driver's.
                SortedList<double, string> sortedByDist = new SortedList<double, string>(new DecendingComparer<double>());
                SortedList<double, string> sortedByDistNew = new SortedList<double, string>(new DecendingComparer<double>());
                foreach (var driver in m_driverlist)
                {
                    try
                    {
                        // Add throws for a driver with no samples, or one whose first distance
                        // equals a key already added; that driver is left out of the ranking.
                        sortedByDist.Add(driver.distance[0].Distance, driver.Name);
                    }
                    catch (Exception )
                    {
                        // Only if starting situation
                    }
                }
                foreach (var keyvalue in sortedByDist)
                {
                    // Cars under 100 m of lap distance get the largest distance added, so cars
                    // just past the line rank ahead of cars before it. Example: keys 3950 and 40
                    // give 40 → 3990. The largest is read from the full list, so it is there even
                    // when every car is under 100 m, and cars under 100 m keep their order.
                    if (keyvalue.Key < 100)
                    {
                        sortedByDistNew.Add(keyvalue.Key + sortedByDist.ElementAt(0).Key, keyvalue.Value);
                    }
                    else
                    {
                        sortedByDistNew.Add(keyvalue.Key, keyvalue.Value);
                    }
                }
                int pos_key = 0;

                foreach (var keyvalue in sortedByDistNew)
                {
                    if (keyvalue.Value == m_current_driver.Name)
                    {
                        // The first driver in sorted order has nobody ahead of it and yields the
                        // dummy.
                        if (pos_key > 0)
                        {
                            foreach (var driver in m_driverlist)
                            {
                                if (driver.Name == sortedByDistNew.ElementAt(pos_key - 1).Value)
                                {
                                    dummy_driver = driver;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                    pos_key++;
                }
            }
            return dummy_driver;
        }

        private void btn_start_record_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hover color appears only while recording is allowed.
            if (m_ready_for_record)
            {
                btn_start_record_bg.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6C83F5"));
            }
        }

        private void btn_start_record_MouseLeave(object sender, MouseEventArgs e)
        {
            btn_start_record_bg.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5945f5"));
        }

        /// <summary>
        /// While recording is allowed, the first press starts recording into two new files. The
        /// second press stops it and rebuilds the recordings list, which reloads its first entry.
        /// </summary>
        private void btn_start_record_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_ready_for_record)
            {
                if (!m_analyse)
                {
                    btn_start_record.Content = "STOP";
                    m_analyse = true;
                    // Create file
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (!Directory.Exists(Path.Combine(appDataPath, "Replay_Analyser\\Files")))
                    {
                        Directory.CreateDirectory(Path.Combine(appDataPath, "Replay_Analyser\\Files"));
                    }
                    // Named "<track>_<ddMMyyHHmmss>.jsn", the form load_Files parses. For a track
                    // "T" the companion file is "T_<stamp>_starts.jsn", which load_Files skips.
                    m_fileName = Path.Combine(appDataPath, "Replay_Analyser\\Files\\" + m_trackname + "_" + DateTime.Now.ToString("ddMMyyHHmmss") + ".jsn");
                    if (!File.Exists(m_fileName))
                    {
                        // Created empty and closed at once, because RefreshData opens the file
                        // again for each append.
                        File.Create(m_fileName).Dispose();
                    }
                    m_fileName_starts = m_fileName.Replace(".jsn", "_starts.jsn");
                    if (!File.Exists(m_fileName_starts))
                    {
                        File.Create(m_fileName_starts).Dispose();
                    }

                }
                else
                {
                    btn_start_record.Content = "AUFNAHME";
                    m_analyse = false;
                    // set files ready
                    load_Files();
                }
            }
        }

        /// <summary>
        /// Switches the graph to speed and redraws. Each data-type handler acts only when the type
        /// changes, and sets its own button to full opacity and the others to 0.
        /// </summary>
        private void lbl_data_type_1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_datatye != current_data_type.speed)
            {
                m_datatye = current_data_type.speed;
                lbl_slider_value_desc.Content = "MAX. GESCHWINDIGKEIT";
                rect_data_type_1.Opacity = 1;
                rect_data_type_2.Opacity = 0;
                rect_data_type_3.Opacity = 0;
                get_current_driver();
                lbl_unit_desc.Content = "GESCHWINDIGKEIT IN";
                lbl_unit.Content = "KMH";
            }
        }

        /// <summary>
        /// Hover highlight for a type button that isn't selected; MouseLeave clears it.
        /// </summary>
        private void lbl_data_type_1_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.speed)
            {
                rect_data_type_1.Opacity = 0.2;
            }
        }

        private void lbl_data_type_1_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.speed)
            {

                rect_data_type_1.Opacity = 0;
            }
        }

        private void lbl_data_type_2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_datatye != current_data_type.distance)
            {
                m_datatye = current_data_type.distance;
                lbl_slider_value_desc.Content = "MAX. ABSTAND";
                rect_data_type_2.Opacity = 1;
                rect_data_type_1.Opacity = 0;
                rect_data_type_3.Opacity = 0;
                get_current_driver();
                lbl_unit_desc.Content = "ABSTAND ZUM FORDERMANN IN";
                lbl_unit.Content = "METERN";
            }
        }

        private void lbl_data_type_2_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.distance)
            {
                rect_data_type_2.Opacity = 0.2;
            }
        }

        private void lbl_data_type_2_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.distance)
            {
                rect_data_type_2.Opacity = 0;
            }
        }

        private void lbl_data_type_3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_datatye != current_data_type.place)
            {
                // Place has no threshold, so the slider caption keeps its previous text.
                m_datatye = current_data_type.place;
                rect_data_type_3.Opacity = 1;
                rect_data_type_1.Opacity = 0;
                rect_data_type_2.Opacity = 0;
                get_current_driver();
                lbl_unit_desc.Content = "POSITION IM";
                lbl_unit.Content = "RENNEN";
            }

        }

        private void lbl_data_type_3_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.place)
            {
                rect_data_type_3.Opacity = 0.2;
            }
        }

        private void lbl_data_type_3_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_datatye != current_data_type.place)
            {
                rect_data_type_3.Opacity = 0;
            }
        }
        /// <summary>
        /// Turns the wheel into horizontal scrolling: up scrolls left and down scrolls right.
        /// Marking the event handled stops the default vertical scroll.
        /// </summary>
        private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scr = sender as ScrollViewer;
            if (e.Delta > 0)
                scr.LineLeft();
            else
                scr.LineRight();
            e.Handled = true;
        }

        private void slider_thickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Takes effect on the next redraw, which slider_thickness_PreviewMouseUp triggers on
            // release.
            m_config_line_thickness = Convert.ToInt32(Math.Round(slider_thickness.Value));
            if (lbl_slider_thickness != null)
            {
                lbl_slider_thickness.Content = Convert.ToInt32(Math.Round((float)slider_thickness.Value)).ToString();
            }
        }

        /// <summary>
        /// Writes to the threshold of the current type, speed or distance; in place mode only the
        /// label changes. The slider is not reset when the type changes, so it shows the last value
        /// set for any type.
        /// </summary>
        private void slider_value_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_datatye == current_data_type.distance)
            {
                m_config_max_value_dist = Convert.ToInt32(Math.Round(slider_value.Value));
            }
            else if (m_datatye == current_data_type.speed)
            {
                m_config_max_value_speed = Convert.ToInt32(Math.Round(slider_value.Value));
            }
            if (lbl_slider_value != null)
            {
                lbl_slider_value.Content = Convert.ToInt32(Math.Round((float)slider_value.Value)).ToString();
            }
        }

        private void btn_close_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover swaps in the close icon's hover image from the assembly's resources; the
            // maximize and minimize icons below do the same.
            btn_close.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Close_hover.png", UriKind.Relative));
        }

        private void btn_close_MouseLeave(object sender, MouseEventArgs e)
        {
            btn_close.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Close.png", UriKind.Relative));
        }

        private void btn_close_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void btn_maximize_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Maximizing adds an 8-pixel margin to the left of the menu and below the main grid,
            // and restoring removes them. Rectangle_MouseUp applies the same margins.
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
                grd_driver_menu.Margin = new Thickness(0, 0, 0, 0);
                grd_main.Margin = new Thickness(250, 0, 0, 0);
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
                grd_driver_menu.Margin = new Thickness(8, 0, 0, 0);
                grd_main.Margin = new Thickness(250, 0, 0, 8);
                
            }
        }
        private void btn_maximize_MouseEnter(object sender, MouseEventArgs e)
        {
            btn_maximize.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Maximize_hover.png", UriKind.Relative));
        }

        private void btn_maximize_MouseLeave(object sender, MouseEventArgs e)
        {

            btn_maximize.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Maximize.png", UriKind.Relative));
        }

        private void btn_minimize_MouseEnter(object sender, MouseEventArgs e)
        {
            btn_minimize.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Minimize_hover.png", UriKind.Relative));
        }

        private void btn_minimize_MouseLeave(object sender, MouseEventArgs e)
        {
            btn_minimize.Source = new BitmapImage(new Uri("/ValtaBex;component/Images/Minimize.png", UriKind.Relative));
        }

        private void btn_minimize_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// Dragging the title area restores a maximized window first. This flag lets
        /// Rectangle_MouseUp maximize it again afterwards.
        /// </summary>
        private bool windowStateWasMaximized = false;
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                windowStateWasMaximized = true;
            } else
            {
                windowStateWasMaximized = false;
            }
            // DragMove needs the left button to be down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (windowStateWasMaximized)
            {
                WindowState = WindowState.Maximized;
                grd_driver_menu.Margin = new Thickness(8, 0, 0, 0);
                grd_main.Margin = new Thickness(250, 0, 0, 8);
            }
        }

        /// <summary>
        /// Remembered so that Window_SizeChanged doesn't show the unit labels again while there are
        /// no recordings.
        /// </summary>
        private bool m_menu_hidden = false;

        private void show_menu()
        {
            m_menu_hidden = false;
            lbl_unit_1.Visibility = Visibility.Visible;
            lbl_unit_desc_1.Visibility = Visibility.Visible;
            lbl_unit.Visibility = Visibility.Visible;
            lbl_unit_desc.Visibility = Visibility.Visible;
            buttons_bottom.Visibility = Visibility.Visible;
            slider_bottom.Visibility = Visibility.Visible;
            rect_menu_1.Visibility = Visibility.Visible;
            rect_menu_2.Visibility = Visibility.Visible;
        }

        private void hide_menu()
        {
            m_menu_hidden = true;
            lbl_unit_1.Visibility = Visibility.Hidden;
            lbl_unit_desc_1.Visibility = Visibility.Hidden;
            lbl_unit.Visibility = Visibility.Hidden;
            lbl_unit_desc.Visibility = Visibility.Hidden;
            buttons_bottom.Visibility = Visibility.Hidden;
            slider_bottom.Visibility = Visibility.Hidden;
            rect_menu_1.Visibility = Visibility.Hidden;
            rect_menu_2.Visibility = Visibility.Hidden;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
            // The livery shows only when the window is at least 1560 wide and 980 high. The unit
            // labels show only from 1560 wide, and only while the menu isn't hidden.
            if (this.Height < 980 || this.Width < 1560)
            {
                img_driver_livery.Visibility = Visibility.Hidden;
            }
            else
            {
                img_driver_livery.Visibility = Visibility.Visible;
            }
            if (this.Width < 1560)
            {
                lbl_unit.Visibility = Visibility.Hidden;
                lbl_unit_1.Visibility = Visibility.Hidden;
                lbl_unit_desc.Visibility = Visibility.Hidden;
                lbl_unit_desc_1.Visibility = Visibility.Hidden;
            }
            else
            {
                if (!m_menu_hidden)
                {
                    lbl_unit.Visibility = Visibility.Visible;
                    lbl_unit_1.Visibility = Visibility.Visible;
                    lbl_unit_desc.Visibility = Visibility.Visible;
                    lbl_unit_desc_1.Visibility = Visibility.Visible;
                }
            }
        }

        private void slider_value_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Redraws once the slider is released rather than on every step.
            get_current_driver();
        }

        private void slider_thickness_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            get_current_driver();
        }

        /// <summary>
        /// Moves a vertical marker to the pointer and shows the active series' value at that
        /// sample. It also places every driver's car on the track map at that sample.
        /// </summary>
        private void cnv_drawing_area_MouseMove(object sender, MouseEventArgs e)
        {
            // The pointer's X, rounded, is used directly as the sample index for every series
            // below, so X 250.4 gives index 250.
            Point curMousPos = e.GetPosition(cnv_drawing_area);
            Color white = (Color)ColorConverter.ConvertFromString("#33FFFFFF");
            Color white2 = (Color)ColorConverter.ConvertFromString("#FFFFFF");
            Color color_purple = (Color)ColorConverter.ConvertFromString("#6f5ef7");
            Color color_red = (Color)ColorConverter.ConvertFromString("#d92845");
            // Positions marker
            m_positon_marker_rect.Width = 1;
            m_positon_marker_rect.Height = 400;
            m_positon_marker_rect.Fill = new SolidColorBrush(white);
            Canvas.SetTop(m_positon_marker_rect, 0);
            Canvas.SetLeft(m_positon_marker_rect, curMousPos.X);
            if (!cnv_drawing_area.Children.Contains(m_positon_marker_rect))
            {
                this.cnv_drawing_area.Children.Add(m_positon_marker_rect);
            }
            // Value marker
            int pos = Convert.ToInt32(curMousPos.X);
            // can be speed, distance or place

            if (m_datatye == current_data_type.speed)
            {
                // Each branch shows a value only if its series has that index.
                if (m_current_driver.speed.Count > pos)
                {
                    l_value.Content = m_current_driver.speed[pos].Speed;
                    l_value.FontFamily = new FontFamily("Rajdhani");
                    l_value.FontSize = 16;
                    if ((float)m_current_driver.speed[pos].Speed > m_config_max_value_speed)
                    {
                        l_value.Foreground = new SolidColorBrush(color_red);
                    }
                    else
                    {
                        l_value.Foreground = new SolidColorBrush(white2);
                    }
                    Canvas.SetTop(l_value, -20);
                    Canvas.SetLeft(l_value, curMousPos.X + 10);
                    if (!cnv_drawing_area.Children.Contains(l_value))
                    {
                        this.cnv_drawing_area.Children.Add(l_value);
                    }
                }
            } else if (m_datatye == current_data_type.distance)
            {
                // In every mode the gap is recomputed here as a straight line, and the car ahead
                // is looked up again on each move.
                raceroom_driver driverInFront = GetdriverInFront();
                if (driverInFront.Name != "NotFound")
                {
                    if (m_current_driver.positions.Count > pos && driverInFront.positions.Count > pos)
                    {
                        float dxDelta = (float)driverInFront.positions[pos].PosX - (float)m_current_driver.positions[pos].PosX;
                        float dzDelta = (float)driverInFront.positions[pos].PosZ - (float)m_current_driver.positions[pos].PosZ;
                        float dyDelta = (float)driverInFront.positions[pos].PosY - (float)m_current_driver.positions[pos].PosY;
                        double vectorDistance = Math.Sqrt(Math.Pow(dxDelta, 2) + Math.Pow(dzDelta, 2) + Math.Pow(dyDelta, 2));
                        l_value.Content = vectorDistance.ToString("0.00");
                        l_value.FontFamily = new FontFamily("Rajdhani");
                        l_value.FontSize = 16;
                        if ((float)vectorDistance > m_config_max_value_dist)
                        {
                            l_value.Foreground = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            l_value.Foreground = new SolidColorBrush(white2);
                        }
                        Canvas.SetTop(l_value, -20);
                        Canvas.SetLeft(l_value, curMousPos.X + 10);
                        if (!cnv_drawing_area.Children.Contains(l_value))
                        {
                            this.cnv_drawing_area.Children.Add(l_value);
                        }
                    }
                }
            } else if (m_datatye == current_data_type.place && m_current_driver.place.Count > pos)
            {
                l_value.Content = m_current_driver.place[pos].Place;
                l_value.FontFamily = new FontFamily("Rajdhani");
                l_value.FontSize = 16;
                l_value.Foreground = new SolidColorBrush(white2);
                Canvas.SetTop(l_value, -20);
                Canvas.SetLeft(l_value, curMousPos.X + 10);
                if (!cnv_drawing_area.Children.Contains(l_value))
                {
                    this.cnv_drawing_area.Children.Add(l_value);
                }
            }
            // Value marker on track

            foreach (raceroom_driver raceroomdriver in m_driverlist)
            {
                // Only drivers with a sample at this index are moved; the others stay where they
                // were.
                if (raceroomdriver.positions.Count > pos)
                {
                    // A new ellipse is made first and replaced by the stored one if the driver
                    // already has one, so each driver keeps a single ellipse.
                    Ellipse circ = new Ellipse();
                    circ.MouseEnter += driver_on_track_enter;
                    circ.MouseLeave += driver_on_track_leave;
                    bool found = false;
                    foreach (var ellipse_driver in m_drivers_on_track)
                    {
                        if (ellipse_driver.Key == raceroomdriver.Name)
                        {
                            circ = ellipse_driver.Value;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        m_drivers_on_track.Add(new KeyValuePair<string, Ellipse>(raceroomdriver.Name, circ));
                    }
                    // Each driver's offsets come from its own positions, computed the same way as
                    // in draw_graph.
                    double offset_track_x = 0;
                    double offset_track_y = 0;

                    foreach (raceroom_position v in raceroomdriver.positions)
                    {
                        if (v.PosX < offset_track_x)
                        {
                            offset_track_x = v.PosX;
                        }
                        if (v.PosZ < offset_track_y)
                        {
                            offset_track_y = v.PosZ;
                        }
                    }
                    offset_track_x *= -1;
                    offset_track_y *= -1;
                    // Size and color are set only when the ellipse is added. draw_graph clears the
                    // canvas, so after a driver change every ellipse is re-added with the new
                    // highlight.
                    if (!cnv_track.Children.Contains(circ))
                    {
                        if (raceroomdriver.Name == m_current_driver.Name)
                        {
                            circ.Width = 12;
                            circ.Height = 12;

                            circ.Fill = new SolidColorBrush(color_red);
                        }
                        else
                        {
                            circ.Width = 4;
                            circ.Height = 4;

                            circ.Fill = new SolidColorBrush(color_purple);
                        }

                        cnv_track.Children.Add(circ);
                    }
                    if (raceroomdriver.Name == m_current_driver.Name)
                    {
                        // Subtracting half the dot size, 6 or 2, centers the dot on the point.
                        Canvas.SetTop(circ, raceroomdriver.positions[pos].PosZ / 3 + offset_track_y / 3 - 330 - 6);
                        Canvas.SetLeft(circ, raceroomdriver.positions[pos].PosX / 3 + offset_track_x / 3 + 25 - 6);
                    }
                    else
                    {
                        Canvas.SetTop(circ, raceroomdriver.positions[pos].PosZ / 3 + offset_track_y / 3 - 330 - 2);
                        Canvas.SetLeft(circ, raceroomdriver.positions[pos].PosX / 3 + offset_track_x / 3 + 25 - 2);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the hovered car's name 20 px below its dot, flipped vertically by the scale
        /// transform around y 12.
        /// </summary>
        private void driver_on_track_enter(object sender, MouseEventArgs e)
        {
            foreach (var ellipse in m_drivers_on_track)
            {
                if (ellipse.Value == (Ellipse)sender)
                {
                    Color white = (Color)ColorConverter.ConvertFromString("#33FFFFFF");
                    l_driver_name.Content = ellipse.Key;
                    l_driver_name.FontFamily = new FontFamily("Rajdhani");
                    l_driver_name.FontSize = 12;
                    l_driver_name.Foreground = new SolidColorBrush(white);
                    double x = Canvas.GetLeft(ellipse.Value);
                    double y = Canvas.GetTop(ellipse.Value);
                    Canvas.SetTop(l_driver_name, y + 20);
                    Canvas.SetLeft(l_driver_name, x);
                    l_driver_name.RenderTransform = new ScaleTransform(1, -1, 0, 12);
                    cnv_track.Children.Add(l_driver_name);
                }
            }
        }

        private void driver_on_track_leave(object sender, MouseEventArgs e)
        {
            // Removes the shared name label from the track map.
            cnv_track.Children.Remove(l_driver_name);
        }
    
    }
}
