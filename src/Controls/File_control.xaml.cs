/*
 * A clickable list entry for one recording. It shows the upper-cased track name and a date label,
 * and holds the bare file name and a list ID. It follows the same pattern as the driver entry:
 * hover and clicks act only while inactive, a click raises ClickEvent with the control as sender,
 * and set_active switches colors and moves the track font size between 20 and 18. ClickDelegate,
 * the event type of both entries, is declared here too.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValtaBex.Controls
{
    /// <summary>
    /// Interaction logic for File_control.xaml
    /// </summary>
    public partial class File_control : UserControl
    {
        public bool IsActive = false;
        /// <summary>
        /// load_file also turns this into the companion start-times file name by replacing ".jsn"
        /// with "_starts.jsn".
        /// </summary>
        public string File;
        /// <summary>
        /// load_Files numbers the entries from 0 in list order. File_Clicked compares IDs to switch
        /// off every other entry, so IDs need to be unique within one list.
        /// </summary>
        public int ID;
        /// <summary>
        /// id tells entries apart when one becomes active. file is the bare file name without folder,
        /// which the owner later combines with the recordings folder.
        /// </summary>
        public File_control(string trackname,string datetime, int id, string file)
        {
            File = file;
            ID = id;
            InitializeComponent();
            lblTrack.Content = trackname.ToUpper();
            lblDatetime.Content = datetime;
        }
        public event ClickDelegate ClickEvent;
        public void set_active(bool active)
        {
            IsActive = active;
            if (IsActive)
            {
                lblTrack.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6C83F5"));
                lblDatetime.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6C83F5"));
                lblTrack.FontSize = 20;
            }
            else
            {
                lblTrack.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                lblDatetime.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                lblTrack.FontSize = 18;
            }
        }

        private void Rectangle_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsActive)
            {
                lblTrack.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF48B1DB"));
                lblDatetime.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF48B1DB"));
            }
        }

        private void Rectangle_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsActive)
            {
                lblTrack.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                lblDatetime.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
            }
        }

        private void Rectangle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsActive)
            {
                ClickEvent(this);
            }
        }
    }

    /// <summary>
    /// Carries only the sender. Each entry passes itself, and handlers cast it back to their
    /// control type.
    /// </summary>
    public delegate void ClickDelegate(object sender);
}
