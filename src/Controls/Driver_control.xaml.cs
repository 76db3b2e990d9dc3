/*
 * A clickable list entry for one driver of a loaded recording. It shows the upper-cased name, can
 * fill its ellipse with a downloaded avatar, and marks the selected driver and a jump start. Hover
 * recoloring and clicks act only while the entry is inactive. A click raises ClickEvent with the
 * control as sender, and the owner then calls set_active on this entry and on the others.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValtaBex.Controls
{
    /// <summary>
    /// Interaction logic for Driver_control.xaml
    /// </summary>
    public partial class Driver_control : UserControl
    {
        public string DriverName;
        /// <summary>
        /// Changed only through set_active. While true, the hover and click handlers below do
        /// nothing, so the selected color stays and re-clicking the selected driver raises no
        /// event.
        /// </summary>
        public bool IsActive = false;
        public event ClickDelegate ClickEvent;
        /// <summary>
        /// Livery id copied in by the owner. MainWindow reads it to build the livery file name
        /// "&lt;name&gt;-&lt;id&gt;.png".
        /// </summary>
        public int Livery;
        public Driver_control(string name)
        {
            DriverName = name;
            // Has to run before lbl_driver_name is used, because the named elements are created
            // here.
            InitializeComponent();
            lbl_driver_name.Content = DriverName.ToUpper();
        }
        public void load_Avatar()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Looks for <AppData>\Replay_Analyser\DriverAvatars\<DriverName>.jpg, the file
            // DriverService downloads. If it is not there yet, the ellipse keeps its current fill.
            if (!File.Exists(Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars\\" + DriverName + ".jpg")))
            {
                return;
            }

            ImageBrush ellipse_user_image_bg = new ImageBrush();
            BitmapImage myImageSource = new BitmapImage();
            // UriSource has to be set between BeginInit and EndInit for the image to load from it.
            myImageSource.BeginInit();
            Uri uri = new Uri(new Uri("file://"), Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars\\" + DriverName + ".jpg"));
            myImageSource.UriSource = uri;
            myImageSource.EndInit();

            ellipse_user_image_bg.ImageSource = myImageSource;
            elp_user_image.Fill = ellipse_user_image_bg;
        }

        private void Rectangle_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsActive)
            {
                lbl_driver_name.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF48B1DB"));
            }
        }

        private void Rectangle_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsActive)
            {
                lbl_driver_name.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
            }
        }

        private void Rectangle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsActive)
            {
                ClickEvent(this);
            }
        }

        public void set_active(bool active)
        {
            IsActive = active;
            if (IsActive)
            {
                lbl_driver_name.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6C83F5"));
                Red_Stripe.Visibility = Visibility.Visible;
            }
            else
            {
                lbl_driver_name.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                Red_Stripe.Visibility = Visibility.Hidden;
            }
        }

        public void setJumpStart(bool jumpstart)
        {
            if (jumpstart)
            {
                jump_start.Visibility = Visibility.Visible;
            } else
            {
                jump_start.Visibility = Visibility.Hidden;
            }
        }
    }
}
