// Stand-in for the league profile site, not the real site: on http://localhost:8095/ it answers the
// profile pages and pictures that DriverService downloads, once the program's ProfileSite setting
// points at that address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ProfileSite
{
    public static class Program
    {
        const string Address = "http://localhost:8095/";
        // DriverService takes word 0 of a profile page's text as the avatar address and word 31
        // as the livery address.
        const int LiveryWord = 31;

        public static void Main()
        {
            byte[] picture = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Blank.png"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Address);
            listener.Start();
            Console.WriteLine("Profile site stand-in on " + Address + ", Ctrl+C stops it.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // "/profile/<name>", "/avatar/<name>.png" or "/livery/<name>.png"
                string[] parts = context.Request.Url.AbsolutePath.Split('/');
                byte[] body = null;
                if (context.Request.HttpMethod == "GET" && parts.Length == 3)
                {
                    if (parts[1] == "profile")
                    {
                        body = Encoding.UTF8.GetBytes(ProfilePage(Uri.UnescapeDataString(parts[2])));
                        context.Response.ContentType = "text/html; charset=utf-8";
                    }
                    else if ((parts[1] == "avatar" || parts[1] == "livery") && parts[2].EndsWith(".png"))
                    {
                        body = picture;
                        context.Response.ContentType = "image/png";
                    }
                }
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        // One line of text, so DriverService's whitespace replacement leaves it as it is: the
        // avatar address, a heading, the driver's name, filler up to word 31, the livery address.
        static string ProfilePage(string name)
        {
            string escaped = Uri.EscapeDataString(name);
            List<string> words = new List<string> { Address + "avatar/" + escaped + ".png", "Fahrerprofil" };
            words.AddRange(name.Split(' '));
            while (words.Count < LiveryWord)
            {
                words.Add("-");
            }
            words.Add(Address + "livery/" + escaped + ".png");
            return "<html><body>" + WebUtility.HtmlEncode(string.Join(" ", words)) + "</body></html>";
        }
    }
}
