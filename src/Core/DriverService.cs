/*
 * Downloads driver avatars and livery images into the user's application data folder; MainWindow
 * runs each pass on its own thread. Each pass walks its list, drivers or Driver_Liverys, which the
 * caller sets before starting. It raises UpdateUIEvent before each driver and UpdateFinishedEvent
 * once at the end, and dl_type tells the two passes apart. For each driver it loads the profile
 * page under the ProfileSite app setting, splits the page text on spaces and takes one token as
 * the image address, falling back to the site's default avatar. A file is fetched only if it is
 * missing and IsInsideFolder confirms its path lies directly in the target folder.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Resources;

namespace ValtaBex.Core
{
    public delegate void UpdateUIDelegate(object sender, string driver, dl_type type);
    public delegate void UpdateFinishedDelegate(object sender, dl_type type);
    public enum dl_type
    {
        driver_avatars,
        driver_liverys,
        driver_livery
    }
    public class DriverService
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public event UpdateUIDelegate UpdateUIEvent;
        public event UpdateFinishedDelegate UpdateFinishedEvent;
        /// <summary>
        /// Set by the owner before downloadDriverInfo starts. The owner's list object itself is
        /// walked, not a copy.
        /// </summary>
        public List<Driver> drivers;
        public List<MainWindow.raceroom_driver> Driver_Liverys;
        public void downloadDriverInfo()
        {
            foreach (var driver in drivers)
            {
                // Raised before the download, so the progress text names the driver being fetched.
                UpdateUIEvent(this, driver.Name, dl_type.driver_avatars);
                load_Driver_Avatar(driver.Name);
            }
            UpdateFinishedEvent(this, dl_type.driver_avatars);
        }
        public void loadDriverLiverys()
        {
            foreach (var driver in Driver_Liverys)
            {
                UpdateUIEvent(this, driver.Name, dl_type.driver_livery);
                load_Driver_Livery(driver.Name, driver.Livery.ToString());
            }
            UpdateFinishedEvent(this, dl_type.driver_livery);
        }

        private void load_Driver_Avatar(string driver_name)
        {
            // ProfileSite is joined without a separator, so it has to end with "/" for this to
            // form ".../profile/<name>".
            Uri image_uri = new Uri(ConfigurationManager.AppSettings["ProfileSite"] + "profile/" + driver_name);
            string urlContents = null;
            try
            {
                HtmlWeb web = new HtmlWeb();
                // If the fetch fails, the error is logged and urlContents stays null, which
                // selects the default image below.
                HtmlAgilityPack.HtmlDocument doc = web.Load(image_uri.AbsoluteUri);
                urlContents = doc.DocumentNode.InnerText;
            }
            catch (Exception ex)
            {
                log.Error("Fehler bei LoadProfilePicture: " + ex.Message);
            }

            string image_url;
            if (urlContents != null)
            {
                // Each line break followed by 16 spaces becomes a single space before splitting,
                // and token 0 is used. Example: "X\r\n" plus 16 spaces plus "Y" becomes "X Y",
                // which gives "X".
                image_url = urlContents.Replace("\r\n                ", " ").Trim().Split(' ')[0];
            }
            else
            {
                //api problem
                image_url = ConfigurationManager.AppSettings["ProfileSite"] + "assets/images/default-avatar.png";
            }

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // CreateDirectory also makes a missing Replay_Analyser folder, so the first download
            // has somewhere to go.
            Directory.CreateDirectory(Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars"));
            string avatarFolder = Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars");
            string avatarFile = Path.Combine(appDataPath, "Replay_Analyser\\DriverAvatars\\" + driver_name + ".jpg");
            // An existing avatar is never downloaded again, and any exception from the download is
            // swallowed here.
            if (IsInsideFolder(avatarFolder, avatarFile) && !File.Exists(avatarFile))
            {
                try
                {
                    using (System.Net.WebClient webClient = new System.Net.WebClient())
                    {
                        webClient.DownloadFile(image_url, avatarFile);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Loads the same profile page as the avatar. livery_id only goes into the file name, not
        /// into the page address.
        /// </summary>
        private void load_Driver_Livery(string driver_name, string livery_id)
        {
            Uri image_uri = new Uri(ConfigurationManager.AppSettings["ProfileSite"] + "profile/" + driver_name);
            string urlContents = null;
            try
            {
                HtmlWeb web = new HtmlWeb();
                HtmlAgilityPack.HtmlDocument doc = web.Load(image_uri.AbsoluteUri);
                urlContents = doc.DocumentNode.InnerText;
            }
            catch (Exception ex)
            {
                log.Error("Fehler bei LoadProfilePicture: " + ex.Message);
            }

            string image_url;
            // More than 31 tokens means index 31 exists. A page with 32 tokens passes, and one
            // with 31 gets the default.
            if (urlContents != null && urlContents.Replace("\r\n        ", " ").Trim().Split(' ').Length > 31)
            {
                // The indentation removed here is shorter than in the avatar method, and the URL
                // is taken as token 31. A page with fewer tokens gets the default address below,
                // as a page that can't be fetched does.
                image_url = urlContents.Replace("\r\n        ", " ").Trim().Split(' ')[31];
            }
            else
            {
                //api problem
                image_url = ConfigurationManager.AppSettings["ProfileSite"] + "assets/images/default-avatar.png";
            }

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The livery folder is created with its parents, as with avatars.
            Directory.CreateDirectory(Path.Combine(appDataPath, "Replay_Analyser\\DriverLiverys"));
            string liveryFolder = Path.Combine(appDataPath, "Replay_Analyser\\DriverLiverys");
            // The name "<driver>-<livery>.png" matches the one switch_driver_Info looks for.
            string liveryFile = Path.Combine(appDataPath, "Replay_Analyser\\DriverLiverys\\" + driver_name + "-" + livery_id + ".png");
            if (IsInsideFolder(liveryFolder, liveryFile) && !File.Exists(liveryFile))
            {
                try
                {
                    using (System.Net.WebClient webClient = new System.Net.WebClient())
                    {
                        webClient.DownloadFile(image_url, liveryFile);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Accepts a path only if, after normalization, its parent directory is exactly the folder.
        /// A driver name like "..\x" resolves outside the folder and "sub\x" resolves into a
        /// subfolder; both give false, and the download is skipped.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            try
            {
                // The trailing separator stops a sibling folder with a longer name, such as
                // "DriverAvatars2", from matching by prefix.
                string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fileFull = Path.GetFullPath(file);
                return fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)
                    && Path.GetDirectoryName(fileFull).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar == baseFull;
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths, for example ones with illegal characters,
                // and such a path counts as outside.
                return false;
            }
        }
    }
}
