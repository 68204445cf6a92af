/*
 * Builds the shared music fixture in the per-run home folder and hands out server handlers over
 * it. The first Handler call writes three tagged silent mp3 songs, each with cover art from a
 * different place. It then copies the library XML from tests/data with the song folder filled in,
 * and writes a preferences plist whose data entry holds the XML path as base64 UTF-16. That first
 * call does this once per process under a lock, and every call returns a new handler over the same
 * files. WriteXml can be called again later to rewrite the XML with extra playlists. Test
 * parallelization is off for the assembly, since all tests share these files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValriDex.Tests
{
    /// <summary>
    /// The music the tests share, in the home folder that tests/run gives each run: songs, and
    /// for the XML run the library XML with an iTunesPrefs.xml that names where it is.
    /// </summary>
    static class TestLibrary
    {
        /// <summary>
        /// The Personal special folder is the run's home, so Songs and XmlFile both resolve under
        /// it.
        /// </summary>
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Songs = Path.Combine(Home, "Songs");
        public static readonly string XmlFile = Path.Combine(Home, "Library", "iTunes Library.xml");
        /// <summary>
        /// Stays null until the first Handler call fills it with the art embedded in Song A.
        /// </summary>
        public static byte[] PictureA;
        private static bool written;

        /// <summary>Writes the XML library before the program's reader first looks for it.</summary>
        public static ValriDexServerHandler Handler()
        {
            // Locking the static Songs string serializes concurrent first calls, so the files are
            // written exactly once and the written flag is read and set under the lock.
            lock (Songs)
            {
                if (!written)
                {
                    PictureA = Jpeg(60, 40);
                    // Song A embeds a 60x40 front cover, Song B has a 100x50 Folder.jpg beside it,
                    // and Song C has a 30x30 AlbumArt_{1}_Large.jpg beside it, so each art source
                    // has its own size.
                    MakeSong(Path.Combine(Songs, "A", "a.mp3"), "Song A", "Artist A", "Rock", PictureA);
                    MakeSong(Path.Combine(Songs, "B", "b.mp3"), "Song B", "B", "Pop", null);
                    File.WriteAllBytes(Path.Combine(Songs, "B", "Folder.jpg"), Jpeg(100, 50));
                    MakeSong(Path.Combine(Songs, "C", "c.mp3"), "Song C", "Artist A", "Rock", null);
                    File.WriteAllBytes(Path.Combine(Songs, "C", "AlbumArt_{1}_Large.jpg"), Jpeg(30, 30));
                    // The XML is written before the prefs that name it, with no extra playlists.
                    WriteXml("");
                    string prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "iTunes", "iTunesPrefs.xml");
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs));
                    // The location value is the XmlFile path as UTF-16 bytes, base64-encoded
                    // inside a plist data element.
                    File.WriteAllText(prefs, "<?xml version=\"1.0\"?>\n<plist version=\"1.0\"><dict><key>User Preferences</key><dict>"
                        + "<key>iTunes Library XML Location:1</key><data>\n\t" + Convert.ToBase64String(Encoding.Unicode.GetBytes(XmlFile)) + "\n</data>"
                        + "</dict></dict></plist>");
                    written = true;
                }
            }
            return new ValriDexServerHandler();
        }

        /// <summary>The library in tests/data, with more playlists appended when given.</summary>
        public static void WriteXml(string extraPlaylists)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(XmlFile));
            string xml = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(TestLibrary).Assembly.Location), "data", "Library.xml"));
            // Every $SONGS$ placeholder becomes the real song folder, and extraPlaylists is
            // inserted before each exact tab, array-close, newline, dict-close sequence, so an
            // empty string leaves the text unchanged.
            File.WriteAllText(XmlFile, xml.Replace("$SONGS$", Songs).Replace("\t</array>\n</dict>", extraPlaylists + "\t</array>\n</dict>"));
        }

        /// <summary>A short silent mp3 with the given tags.</summary>
        public static string MakeSong(string path, string title, string artist, string genre, byte[] picture)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One 417-byte frame, four header bytes followed by zeros, is written 40 times (16,680
            // bytes) before TagLib reopens the file to add tags.
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x64;
            using (var fs = File.Create(path))
            {
                for (int i = 0; i < 40; i++)
                {
                    fs.Write(frame, 0, frame.Length);
                }
            }
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Title = title;
                file.Tag.Performers = new[] { artist };
                file.Tag.Album = "Album";
                file.Tag.Genres = new[] { genre };
                // A null picture leaves the song with no embedded art.
                if (picture != null)
                {
                    file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(picture)) { MimeType = "image/jpeg", Type = TagLib.PictureType.FrontCover } };
                }
                file.Save();
            }
            return path;
        }

        /// <summary>
        /// Returns a solid SteelBlue picture of the given size, encoded as JPEG.
        /// </summary>
        public static byte[] Jpeg(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.SteelBlue);
                }
                bitmap.Save(ms, ImageFormat.Jpeg);
                // The bytes are copied out while the stream is still open.
                return ms.ToArray();
            }
        }

        public static Size ImageSize(byte[] data)
        {
            using (var image = Image.FromStream(new MemoryStream(data)))
            {
                return image.Size;
            }
        }
    }
}
