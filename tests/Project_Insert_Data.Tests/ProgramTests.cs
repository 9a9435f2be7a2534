/*
 * Tests the built program from outside by running it as a separate mono process against the MySQL
 * database named in its own config. The fixture copies the build output into a fresh temp folder,
 * lays out media folders for each test device, writes the device rows and starts the program once.
 * Every test then polls with WaitFor until the expected file, database value or output line
 * appears. All tests share that one running program, so each case works on a device and folder of
 * its own. Dispose stops the program, removes the rows and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace Project_Insert_Data.Tests
{
    /// <summary>
    /// Copies the program's build output into a folder of its own, gives each case a device row and
    /// media of its own, and starts the program there once, as the README does.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Imei, VehicleNumber, namedriver, driverid of each case's device; DeviceID is 9001 on. The
        /// convert loops take them in this order: first a folder with no clip left to convert, then
        /// one whose clip fails.
        /// </summary>
        public static readonly string[][] Devices =
        {
            new[] { "TEST_ERR", "29A-00008", null, null },
            new[] { "TEST_BADCLIP", "29A-00009", null, null },
            new[] { "TEST_CONVERT", "29A-00001", null, null },
            new[] { "TEST_BACKUP", "29A-00002", null, null },
            new[] { "TEST_RECORD", "29A-00003", null, null },
            new[] { "TEST_STAMP", "29A-00004", "Nguyen Van A", "D01" },
            new[] { "TEST_NOPOS", "29A-00005", null, null },
            new[] { "DVR_TEST", "29A-00006", null, null },
            new[] { "TEST_RETAIN", "29A-00007", null, null },
        };
        /// <summary>
        /// A new GUID for each run keeps runs apart; Dispose deletes the whole tree.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "Project_Insert_Data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Same yyyyMMdd form as the day folders, e.g. 20260101; it is fixed once, when the fixture
        /// is built.
        /// </summary>
        public readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        /// <summary>
        /// Creation times of the files written last, which NewestMedia_IsRecorded compares with the
        /// database to the second.
        /// </summary>
        public readonly DateTime NewestMp4Time;
        public readonly DateTime NewestJpgTime;
        public readonly byte[] DvrSnapshot;
        private readonly string connectionString;
        private readonly Process program;
        private readonly List<string> output = new List<string>();

        public ProgramFixture()
        {
            // BaseDirectory ends with a separator; without TrimEnd, GetDirectoryName would return
            // the net48 folder itself rather than its parent.
            string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
            // From root/tests/Project_Insert_Data.Tests/bin/Debug/net48, the five ".." steps climb
            // to root, then lead down to root/src/bin/Debug/net48.
            string programDir = Path.Combine(testDir, "..", "..", "..", "..", "..", "src", "bin", configuration, "net48");
            Directory.CreateDirectory(Dir);
            // Only top-level files are copied; subfolders of the build output are not.
            foreach (string file in Directory.GetFiles(programDir))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // The connection string is read from the copied exe's config, so the tests and the
            // program use the same database.
            connectionString = ConfigurationManager.OpenExeConfiguration(Path.Combine(Dir, "Project_Insert_Data.exe"))
                .ConnectionStrings.ConnectionStrings["khndb4_t"].ConnectionString;

            // A real one-second clip made by ffmpeg, so the conversion can succeed; the backup
            // case gets a copy of it.
            string clip = Path.Combine(Folder("TEST_CONVERT", "Video", Today), "clip.avi");
            Ffmpeg("-f lavfi -i testsrc=duration=1:size=320x240:rate=10 \"" + clip + "\"");
            File.Copy(clip, Path.Combine(Folder("TEST_BACKUP", "Backup", "Video", "20260101"), "backup.avi"));

            string video = Folder("TEST_RECORD", "Video", Today);
            string image = Folder("TEST_RECORD", "Image", Today);
            // Only the first file of each pair is backdated by an hour, so the expected newest mp4
            // and jpg are the files written last.
            File.WriteAllText(Path.Combine(video, "older.mp4"), "mp4");
            File.SetLastWriteTime(Path.Combine(video, "older.mp4"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(video, "newer.mp4"), "mp4");
            File.WriteAllText(Path.Combine(image, "090000_1_21_105_40.jpg"), "jpg");
            File.SetLastWriteTime(Path.Combine(image, "090000_1_21_105_40.jpg"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(image, "101010_1_21_105_40.jpg"), "jpg");
            NewestMp4Time = new FileInfo(Path.Combine(video, "newer.mp4")).CreationTime;
            NewestJpgTime = new FileInfo(Path.Combine(image, "101010_1_21_105_40.jpg")).CreationTime;

            // The name holds decimal values after the time part, which the stamping test expects
            // as position and speed text.
            Snapshot(Path.Combine(Folder("TEST_STAMP", "Image", Today), "101010_1_21.0285_105.8542_45.jpg"));
            // A name with only a time part, for the case without a position.
            Snapshot(Path.Combine(Folder("TEST_NOPOS", "Image", Today), "101010.jpg"));
            string dvr = Path.Combine(Folder("DVR_TEST", "Image", Today), "101010_1_21_105_40.jpg");
            Snapshot(dvr);
            // Bytes saved now so that a test can prove the program never rewrote this file.
            DvrSnapshot = File.ReadAllBytes(dvr);

            // Retention edges: video folders from today and one day ago must stay while three days
            // ago goes; image folders from fifteen days ago stay while sixteen days ago goes.
            Folder("TEST_RETAIN", "Video", Today);
            Folder("TEST_RETAIN", "Video", DateTime.Now.AddDays(-1).ToString("yyyyMMdd"));
            Folder("TEST_RETAIN", "Video", DateTime.Now.AddDays(-3).ToString("yyyyMMdd"));
            Folder("TEST_RETAIN", "Image", DateTime.Now.AddDays(-15).ToString("yyyyMMdd"));
            Folder("TEST_RETAIN", "Image", DateTime.Now.AddDays(-16).ToString("yyyyMMdd"));

            // Tiny files whose last write is 20 minutes old, in both the day folder and a backup
            // folder; the test expects them renamed to .Err.
            foreach (string small in new[] { Path.Combine(Folder("TEST_ERR", "Video", Today), "small.avi"), Path.Combine(Folder("TEST_ERR", "Backup", "Video", "20260101"), "small.avi") })
            {
                File.WriteAllText(small, "too small");
                File.SetLastWriteTime(small, DateTime.Now.AddMinutes(-20));
            }
            // Text in an .avi file, which makes ffmpeg fail, so the clip has to stay as it is.
            File.WriteAllText(Path.Combine(Folder("TEST_BADCLIP", "Video", Today), "unreadable.avi"), "not a clip");

            // Source must survive the cleanup of folders; Stray matches no device and must be
            // deleted.
            Directory.CreateDirectory(Path.Combine(Dir, "Source"));
            Directory.CreateDirectory(Path.Combine(Dir, "Stray"));

            // Clears rows that a run which never reached Dispose may have left; the 9001–9099
            // range allows up to 99 devices.
            Execute("DELETE FROM tblcamera_opt WHERE DeviceID BETWEEN 9001 AND 9099");
            for (int i = 0; i < Devices.Length; i++)
            {
                // Device i gets DeviceID 9001 + i, so the order of Devices fixes the ids.
                Execute("INSERT INTO tblcamera_opt (DeviceID, Imei, VehicleNumber, namedriver, driverid) VALUES (@id, @imei, @vehicle, @name, @driverid)",
                    new MySqlParameter("@id", 9001 + i), new MySqlParameter("@imei", Devices[i][0]), new MySqlParameter("@vehicle", Devices[i][1]),
                    new MySqlParameter("@name", Devices[i][2]), new MySqlParameter("@driverid", Devices[i][3]));
            }

            // Started last, so every folder and row is in place before the program's first pass.
            program = Start(Dir, output);
        }

        /// <summary>
        /// Starts the program in its folder as the README does; each line it prints goes into output.
        /// </summary>
        public static Process Start(string dir, List<string> output)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "Project_Insert_Data.exe");
            startInfo.WorkingDirectory = dir;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            // The environment variable is set on the mono process that runs the program.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process program = new Process { StartInfo = startInfo };
            // The handler runs on a pool thread, so the list is locked; a null Data only marks the
            // end of the stream.
            program.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    lock (output) output.Add(e.Data);
            };
            program.Start();
            // Asynchronous reading can only begin after Start.
            program.BeginOutputReadLine();
            return program;
        }

        /// <summary>
        /// What the program has printed so far, a line each.
        /// </summary>
        public List<string> Output()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new lines
            // keep arriving.
            lock (output) return output.ToList();
        }

        /// <summary>
        /// The device's path beside the exe joined with the given folders, created.
        /// </summary>
        public string Folder(string imei, params string[] folders)
        {
            // E.g. Folder("TEST_RETAIN", "Video") gives Dir/TEST_RETAIN/Video; CreateDirectory
            // does nothing when the folder exists, so tests call this only to get a path.
            string path = Path.Combine(new[] { Dir, imei }.Concat(folders).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The device's row of tblcamera_opt, column by column.
        /// </summary>
        public Dictionary<string, object> Row(string imei)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM tblcamera_opt WHERE Imei = @imei", connection))
            {
                connection.Open();
                cmd.Parameters.AddWithValue("@imei", imei);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    // Column names map to values; a NULL column comes back as DBNull.Value, which
                    // the tests compare against.
                    return Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue);
                }
            }
        }

        /// <summary>
        /// Polls the condition for up to two minutes; true once it holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Checks the condition every 250 ms, so a true result comes within about that long of
            // the condition holding.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > 120)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        public void Dispose()
        {
            // WaitForExit after Kill lets the process end before its folder is deleted.
            if (!program.HasExited)
                program.Kill();
            program.WaitForExit();
            Execute("DELETE FROM tblcamera_opt WHERE DeviceID BETWEEN 9001 AND 9099");
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Opens a connection of its own for each statement, separate from the program's.
        /// </summary>
        private void Execute(string sql, params MySqlParameter[] parameters)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                connection.Open();
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        private void Ffmpeg(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -y " + arguments);
            startInfo.UseShellExecute = false;
            using (Process ffmpeg = Process.Start(startInfo))
            {
                ffmpeg.WaitForExit();
                // A failed ffmpeg run throws inside the fixture constructor, so every test in the
                // class fails.
                Assert.Equal(0, ffmpeg.ExitCode);
            }
        }

        /// <summary>
        /// A black 640x480 snapshot that carries its dpi in the JFIF header, as a camera's does.
        /// </summary>
        private void Snapshot(string path)
        {
            Ffmpeg("-f lavfi -i color=black:size=640x480 -frames:v 1 \"" + path + "\"");
            // The bytes from ffmpeg are read back so that the header can be patched in place.
            byte[] jpeg = File.ReadAllBytes(path);
            // APP0 JFIF: density unit 1 (dots per inch), then 72 by 72.
            jpeg[13] = 1;
            jpeg[14] = 0;
            jpeg[15] = 72;
            jpeg[16] = 0;
            jpeg[17] = 72;
            File.WriteAllBytes(path, jpeg);
        }
    }

    /// <summary>
    /// One case a job of the program, then the rules that the jobs rest on.
    /// </summary>
    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture fixture;

        public ProgramTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Start_LoadsEveryDevice()
        {
            // Waits until each device's Imei ends some line; on failure the message is the whole
            // output.
            Assert.True(ProgramFixture.WaitFor(() => ProgramFixture.Devices.All(d => fixture.Output().Any(line => line.EndsWith("imei: " + d[0])))),
                string.Join("\n", fixture.Output()));
            Assert.Equal("Start App", fixture.Output()[0]);
        }

        [Fact]
        public void TodaysClip_BecomesMp4()
        {
            string folder = fixture.Folder("TEST_CONVERT", "Video", fixture.Today);
            Assert.True(ProgramFixture.WaitFor(() => fixture.Output().Any(line => line.StartsWith("Convert successfull file: clip.avi"))));
            Assert.False(File.Exists(Path.Combine(folder, "clip.avi")));
            Assert.True(new FileInfo(Path.Combine(folder, "clip.mp4")).Length > 0);

            // The folders of TEST_ERR and TEST_BADCLIP are done before it; this one only once its
            // clip is.
            List<string> output = fixture.Output();
            // Counts the "Work completed!" lines before the success line; the expected 2 are the
            // folders of TEST_ERR and TEST_BADCLIP, which come earlier in Devices.
            Assert.Equal(2, output.Take(output.FindIndex(line => line.StartsWith("Convert successfull file: clip.avi"))).Count(line => line == "Work completed!"));
        }

        [Fact]
        public void BackupClip_BecomesMp4()
        {
            string folder = fixture.Folder("TEST_BACKUP", "Backup", "Video", "20260101");
            Assert.True(ProgramFixture.WaitFor(() => !File.Exists(Path.Combine(folder, "backup.avi"))));
            Assert.True(new FileInfo(Path.Combine(folder, "backup.mp4")).Length > 0);
        }

        [Fact]
        public void NewestMedia_IsRecorded()
        {
            Dictionary<string, object> row = null;
            // The lambda keeps the last row it read, so the asserts below check the same row that
            // ended the wait.
            Assert.True(ProgramFixture.WaitFor(() => (row = fixture.Row("TEST_RECORD"))["lastname"] != DBNull.Value));
            Assert.Equal("101010_1_21_105_40.jpg", row["lastname"]);
            // Both sides are formatted to whole seconds, so fractions of a second on either side
            // do not count.
            Assert.Equal(fixture.NewestMp4Time.ToString("yyyy-MM-dd HH:mm:ss"), ((DateTime)row["DateSave_Video"]).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(fixture.NewestJpgTime.ToString("yyyy-MM-dd HH:mm:ss"), ((DateTime)row["DateSave_Img"]).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        [Fact]
        public void NewestSnapshot_IsStampedWithPositionSpeedAndDriver()
        {
            // The program writes an _edited copy and removes the original, as the next assert
            // checks.
            string stamped = Path.Combine(fixture.Folder("TEST_STAMP", "Image", fixture.Today), "101010_1_21.0285_105.8542_45_edited.jpg");
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(stamped)));
            Assert.False(File.Exists(stamped.Replace("_edited", "")));
            using (Bitmap image = new Bitmap(stamped))
            {
                // The input was 640x480, so this size shows that the program resizes the snapshot.
                Assert.Equal(new Size(1280, 720), image.Size);
                // White in x 700–1280, y 30–60 is taken as the speed text; y 80–110 as the driver
                // line.
                Assert.True(WhitePixels(image, new Rectangle(700, 30, 580, 30)) > 0, "speed drawn after the position");
                Assert.True(WhitePixels(image, new Rectangle(50, 80, 400, 30)) > 0, "driver line drawn");
            }
        }

        [Fact]
        public void OldDayFolders_AreDeleted()
        {
            string video = fixture.Folder("TEST_RETAIN", "Video");
            string image = fixture.Folder("TEST_RETAIN", "Image");
            // Both deletions are awaited together, then the folders inside the limits must still
            // exist.
            Assert.True(ProgramFixture.WaitFor(() => !Directory.Exists(Path.Combine(video, DateTime.Now.AddDays(-3).ToString("yyyyMMdd")))
                && !Directory.Exists(Path.Combine(image, DateTime.Now.AddDays(-16).ToString("yyyyMMdd")))));
            Assert.True(Directory.Exists(Path.Combine(video, fixture.Today)));
            Assert.True(Directory.Exists(Path.Combine(video, DateTime.Now.AddDays(-1).ToString("yyyyMMdd"))));
            Assert.True(Directory.Exists(Path.Combine(image, DateTime.Now.AddDays(-15).ToString("yyyyMMdd"))));
        }

        [Fact]
        public void FolderOfNoDevice_IsDeleted()
        {
            Assert.True(ProgramFixture.WaitFor(() => !Directory.Exists(Path.Combine(fixture.Dir, "Stray"))));
            Assert.True(Directory.Exists(Path.Combine(fixture.Dir, "Source")));
            Assert.True(Directory.Exists(Path.Combine(fixture.Dir, "TEST_RETAIN")));

            // A copy that reaches no database loads no device and deletes no folder.
            string dir = fixture.Dir + "-nodb";
            // A device folder in the copy, which must survive because no device can be loaded.
            Directory.CreateDirectory(Path.Combine(dir, "TEST_CONVERT"));
            foreach (string file in Directory.GetFiles(fixture.Dir))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = Path.Combine(dir, "Project_Insert_Data.exe.config");
            // Moving the port to 1 makes the connection fail; this depends on the config holding
            // "port=3306".
            File.WriteAllText(config, File.ReadAllText(config).Replace("port=3306", "port=1"));
            List<string> output = new List<string>();
            Process program = ProgramFixture.Start(dir, output);
            try
            {
                Assert.True(ProgramFixture.WaitFor(() => { lock (output) return output.Contains("Load device"); }));
                // One more second after "Load device" leaves time for any folder deletion that
                // would happen.
                Thread.Sleep(1000);
                Assert.True(Directory.Exists(Path.Combine(dir, "TEST_CONVERT")));
            }
            finally
            {
                program.Kill();
                program.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Clips_ThatAreSmallAndOldBecomeErr_ThatFfmpegCannotReadStayAvi()
        {
            string err = fixture.Folder("TEST_ERR", "Video", fixture.Today);
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(Path.Combine(err, "small.Err"))));
            Assert.False(File.Exists(Path.Combine(err, "small.avi")));

            // A second attempt shows that the first one ended and kept the clip for a later pass.
            string bad = fixture.Folder("TEST_BADCLIP", "Video", fixture.Today);
            // A second "recieved: " line for the same file shows that the failed attempt returned
            // and the clip was tried again.
            Assert.True(ProgramFixture.WaitFor(() => fixture.Output().Count(line => line.Contains("recieved: ") && line.Contains("unreadable.avi")) >= 2));
            Assert.True(File.Exists(Path.Combine(bad, "unreadable.avi")));
        }

        [Fact]
        public void Snapshots_OfDvrAreLeftAlone_WithoutPositionGetTheShortText()
        {
            // A value in lastname shows that the program has already processed this device's
            // images.
            Assert.True(ProgramFixture.WaitFor(() => fixture.Row("DVR_TEST")["lastname"] != DBNull.Value));
            // Byte equality with the copy from setup shows that the file was neither stamped nor
            // rewritten.
            Assert.Equal(fixture.DvrSnapshot, File.ReadAllBytes(Path.Combine(fixture.Folder("DVR_TEST", "Image", fixture.Today), "101010_1_21_105_40.jpg")));

            string stamped = Path.Combine(fixture.Folder("TEST_NOPOS", "Image", fixture.Today), "101010_edited.jpg");
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(stamped)));
            using (Bitmap image = new Bitmap(stamped))
            {
                Assert.Equal(new Size(1280, 720), image.Size);
                Assert.True(WhitePixels(image, new Rectangle(50, 30, 300, 30)) > 0, "vehicle and time drawn");
                // No white in the speed or driver areas means only the vehicle and time were
                // drawn.
                Assert.Equal(0, WhitePixels(image, new Rectangle(700, 30, 580, 30)));
                Assert.Equal(0, WhitePixels(image, new Rectangle(50, 80, 400, 30)));
            }
        }

        /// <summary>
        /// A pixel counts when all three channels exceed 160: black (0,0,0) never counts, while
        /// white text and its light edges do.
        /// </summary>
        private static int WhitePixels(Bitmap image, Rectangle area)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.R > 160 && pixel.G > 160 && pixel.B > 160)
                        count++;
                }
            return count;
        }
    }
}
