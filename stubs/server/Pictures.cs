// Part of the stand-in for the revival API: pictures, drawn with System.Drawing. The avatars
// and flags that LobbyAvatars downloads (at this server's base in the launcher's path shape:
// /revival/social-img/c<N>.webp|gif, /revival/profile-img/<24 hex>.webp|gif, whose .png twin
// is what the launcher fetches, and /revival/social-img/flag/<code>.png), the map pictures
// of the manifest, and the profile and suggestion pictures that players upload.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvreBex.StandIn
{
    public static class Pictures
    {
        // A stable number for a text, for colours and default pictures.
        public static int Number(string text)
        {
            unchecked
            {
                int h = 17;
                foreach (var c in (text ?? "").ToLowerInvariant()) h = h * 31 + c;
                return h & 0x7fffffff;
            }
        }

        private static Color Hue(int n, double light = 0.55)
        {
            double h = n % 360 / 60.0, s = 0.6, l = light;
            double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(h % 2 - 1)), m = l - c / 2;
            double r = 0, g = 0, b = 0;
            if (h < 1) { r = c; g = x; } else if (h < 2) { r = x; g = c; } else if (h < 3) { g = c; b = x; }
            else if (h < 4) { g = x; b = c; } else if (h < 5) { r = x; b = c; } else { r = c; b = x; }
            return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }

        private static byte[] Encode(Bitmap bmp, ImageFormat format)
        {
            using (var ms = new MemoryStream())
            {
                try { bmp.Save(ms, format); }
                catch (Exception) { ms.SetLength(0); bmp.Save(ms, ImageFormat.Png); }
                return ms.ToArray();
            }
        }

        private static void Text(Graphics g, string text, float size, Color color, RectangleF box)
        {
            try
            {
                using (var font = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(color))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(text, font, brush, box, format);
            }
            catch (Exception) { /* no font here: the picture goes without its text */ }
        }

        // The default picture of character N: a figure on a coloured ground, with its number.
        public static byte[] Character(int n, ImageFormat format)
        {
            using (var bmp = new Bitmap(128, 128, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var ground = new LinearGradientBrush(new Rectangle(0, 0, 128, 128), Hue(n * 47, 0.6), Hue(n * 47 + 40, 0.35), 45f))
                    g.FillRectangle(ground, 0, 0, 128, 128);
                using (var body = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
                {
                    g.FillEllipse(body, 44, 22, 40, 40);
                    g.FillPie(body, 24, 66, 80, 80, 180, 180);
                }
                Text(g, "c" + n, 22, Color.FromArgb(200, 30, 30, 30), new RectangleF(0, 88, 128, 36));
                return Encode(bmp, format);
            }
        }

        // A flag for a code such as "fr" or "es-cat": three stripes of the code's colours.
        public static byte[] Flag(string code)
        {
            using (var bmp = new Bitmap(48, 32, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                int n = Number(code);
                for (int i = 0; i < 3; i++)
                    using (var b = new SolidBrush(Hue(n / (i + 1) * 97 + i * 120, 0.3 + 0.2 * i)))
                        g.FillRectangle(b, i * 16, 0, 16, 32);
                Text(g, code.ToUpperInvariant(), 12, Color.White, new RectangleF(0, 0, 48, 32));
                return Encode(bmp, ImageFormat.Png);
            }
        }

        // The picture of a map in the manifest's DLC list.
        public static byte[] MapPicture(string name)
        {
            using (var bmp = new Bitmap(320, 180, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            {
                int n = Number(name);
                using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 320, 180), Hue(n, 0.7), Hue(n + 60, 0.25), 90f))
                    g.FillRectangle(sky, 0, 0, 320, 180);
                using (var hill = new SolidBrush(Hue(n + 180, 0.3)))
                    g.FillEllipse(hill, -60, 110, 440, 160);
                Text(g, name, 26, Color.White, new RectangleF(0, 0, 320, 120));
                return Encode(bmp, ImageFormat.Png);
            }
        }

        // An uploaded picture as PNG; null when it is no picture.
        public static byte[] AsPng(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var image = Image.FromStream(ms))
                using (var bmp = new Bitmap(image))
                    return Encode(bmp, ImageFormat.Png);
            }
            catch (Exception) { return null; }
        }

        public static bool IsGif(byte[] data) => data.Length > 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F';
    }

    public partial class Server
    {
        private static readonly Regex CharacterPath = new Regex(@"^/revival/social-img/c(\d{1,3})\.(png|webp|gif)$");
        private static readonly Regex FlagPath = new Regex(@"^/revival/social-img/flag/([a-z]{2}(-[a-z]{3})?)\.png$");
        private static readonly Regex ProfilePath = new Regex(@"^/revival/profile-img/([0-9a-f]{24})\.(png|webp|gif)$");
        private static readonly Regex SuggestionPath = new Regex(@"^/revival/suggestion-img/([0-9a-f]{24})\.(png|jpg|gif|webp)$");

        private readonly Dictionary<string, byte[]> drawn = new Dictionary<string, byte[]>();

        private void Pictures()
        {
            Get("/revival/social/avatars", Avatars);
            Post("/revival/social/image", ProfileImage);
            Post("/revival/suggestion/image", SuggestionImage);
            Prefix("/revival/social-img/", PictureFile);
            Prefix("/revival/profile-img/", PictureFile);
            Prefix("/revival/suggestion-img/", PictureFile);
        }

        // An account's picture URL: its own upload, else its default character.
        public string AvatarOf(Account a)
            => a.Avatar ?? BaseUrl + "/revival/social-img/c" + (StandIn.Pictures.Number(a.Username) % 24 + 1) + ".webp";

        private object Avatars(Request r)
        {
            var names = (r.Q("u") ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).Take(40).ToList();
            var players = new Dictionary<string, object>();
            var squads = new Dictionary<string, object>();
            var flags = new Dictionary<string, object>();
            foreach (var name in names)
            {
                var a = State.Find(name);
                players[name] = a == null ? null : AvatarOf(a);
                if (a == null) continue;
                var sq = SquadOf(a);
                if (sq != null) squads[a.Username] = sq.Id;
                if (a.Flag != null) flags[a.Username] = a.Flag;
            }
            return Ok("players", players, "squads", squads, "flags", flags);
        }

        private object PictureFile(Request r)
        {
            Match m;
            lock (drawn)
            {
                if (drawn.TryGetValue(r.Path, out var made)) return Picture(made, r.Path);
                byte[] data = null;
                if ((m = CharacterPath.Match(r.Path)).Success)
                    data = StandIn.Pictures.Character(int.Parse(m.Groups[1].Value), m.Groups[2].Value == "gif" ? ImageFormat.Gif : ImageFormat.Png);
                else if ((m = FlagPath.Match(r.Path)).Success)
                    data = StandIn.Pictures.Flag(m.Groups[1].Value);
                if (data != null) { drawn[r.Path] = data; return Picture(data, r.Path); }
            }
            StoredImage img = null;
            string ext = null;
            lock (State.Sync)
            {
                if ((m = ProfilePath.Match(r.Path)).Success || (m = SuggestionPath.Match(r.Path)).Success)
                {
                    State.Images.TryGetValue(m.Groups[1].Value, out img);
                    ext = m.Groups[2].Value;
                }
            }
            if (img == null) return Error(404, "no such picture");
            // A GIF is served as it came; any other picture as PNG, whatever its name says.
            if (ext == "gif" && StandIn.Pictures.IsGif(img.Data)) return new Reply { Bytes = img.Data, ContentType = "image/gif" };
            return Picture(StandIn.Pictures.AsPng(img.Data) ?? img.Data, ".png");
        }

        private static Reply Picture(byte[] data, string path)
            => new Reply { Bytes = data, ContentType = StandIn.Pictures.IsGif(data) ? "image/gif" : "image/png" };

        private StoredImage Keep(Account a, Request r, long max, string tooBig)
        {
            if (r.Raw.Length == 0) throw new ApiError(400, "the image is empty");
            if (r.Raw.Length > max) throw new ApiError(413, tooBig);
            if (StandIn.Pictures.AsPng(r.Raw) == null) throw new ApiError(400, "this image could not be read");
            var img = new StoredImage { Id = Sha256(r.Raw).Substring(0, 24), Owner = a, Mime = r.ContentType ?? "image/png", Data = r.Raw };
            State.Images[img.Id] = img;
            return img;
        }

        private object ProfileImage(Request r)
        {
            var a = r.Me;
            var kind = r.Q("kind") == "banner" ? "banner" : "avatar";
            var img = Keep(a, r, 8 << 20, "the image is over 8 MB");
            var url = BaseUrl + "/revival/profile-img/" + img.Id + (StandIn.Pictures.IsGif(img.Data) ? ".gif" : ".webp");
            double x = Clamp(r.Q("x")), y = Clamp(r.Q("y"));
            if (kind == "banner") { a.Banner = url; a.BannerX = x; a.BannerY = y; }
            else a.Avatar = url;
            State.Changed();
            return Ok("kind", kind, "url", url, "x", x, "y", y, "avatar", AvatarOf(a), "banner", a.Banner);
        }

        private static double Clamp(string v)
        {
            double d;
            if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return 0.5;
            return Math.Max(0, Math.Min(1, d));
        }

        private object SuggestionImage(Request r)
        {
            var img = Keep(r.Me, r, 5 << 20, "the image is over 5 MB");
            var url = BaseUrl + "/revival/suggestion-img/" + img.Id + (StandIn.Pictures.IsGif(img.Data) ? ".gif" : ".png");
            return Ok("id", img.Id, "url", url);
        }
    }
}
