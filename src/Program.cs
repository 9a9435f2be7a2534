/*
 * Runs a console service that keeps per-device media folders beside the executable in step with
 * the tblcamera_opt table in MySQL. Main loads the device list through getDevice, starts four
 * background loops, then every three minutes reloads the list and deletes base-directory folders
 * whose name matches no device Imei. Two loops convert .avi clips to .mp4 with NReco's
 * FFMpegConverter, one for today's Video folder and one for every Backup\Video date folder; they
 * share five thread slots picked under lock(th) and counted in workingCounter. A third loop stamps
 * the day's newest image with text and writes the newest video and image times back to the table,
 * and a fourth prunes old date folders once per day. Every loop takes its devices from
 * listDevice_temp, which after its empty start is assigned only by getDevice.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Project_Insert_Data.Services;

namespace Project_Insert_Data
{
    class Program
    {
        /// <summary>
        /// Count of ProcessFile threads running. The convert loops raise it with
        /// Interlocked.Increment after starting one, and ProcessFile lowers it in its finally
        /// block, so a failed conversion frees its share too.
        /// </summary>
        private static int workingCounter = 0;
        /// <summary>
        /// Cap on concurrent conversions and the length of th. Static field initializers run in
        /// textual order, so this field has to stay above th; otherwise th would be built while
        /// this is still 0.
        /// </summary>
        private static int workingLimit = 5;
        /// <summary>
        /// Counts every ProcessFile call that has ended, whether the conversion worked or not.
        /// </summary>
        private static int processedCounter = 0;
        /// <summary>
        /// Five conversion slots shared by both convert loops; a slot is reused once its thread is
        /// null or Stopped. The array object is also the lock both loops take while picking a slot.
        /// </summary>
        private static Thread[] th = new Thread[workingLimit];
        private static Thread process_Convert_File;
        private static Thread process_Convert_File_backup;
        private static Thread process_Delete_File_;
        /// <summary>
        /// Assigned by each getDevice call; process_checkNew_File_ opens its own instance in a
        /// local of the same name.
        /// </summary>
        private static Services_khndb4 user_sv;
        private static Thread process_checkNew_File;
        /// <summary>
        /// Written only by getDevice, on the Main thread. Each loop reads it at the start of a pass
        /// and goes on only when it has rows.
        /// </summary>
        private static List<Models.tblcamera_opt> listDevice_temp = new List<Models.tblcamera_opt>();
        /// <summary>
        /// Each loop assigns listDevice_temp's reference here, so both name the same list object; a
        /// later getDevice gives listDevice_temp a new list and this one stays until the next
        /// assignment.
        /// </summary>
        private static List<Models.tblcamera_opt> listDevice = new List<Models.tblcamera_opt>();
        /// <summary>
        /// Date folder names (yyyyMMdd) the delete loop keeps under Video.
        /// </summary>
        private static List<string> listDate;
        /// <summary>
        /// Date folder names the delete loop keeps under Image.
        /// </summary>
        private static List<string> listDateimg;
        /// <summary>
        /// Loads the device list once before starting the workers, so their first pass can find
        /// rows instead of waiting. The workers never call each other and meet only through the
        /// static fields. The loop below reloads the list and prunes folders every 180 seconds,
        /// also after an exception.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Start App");          
            getDevice();
            process_Convert_File = new Thread(process_Convert_File_);
            process_Convert_File.Start();
            process_Convert_File_backup = new Thread(process_Convert_File_Backup);
            process_Convert_File_backup.Start();
            process_Delete_File_ = new Thread(process_Delete_File);
            process_Delete_File_.Start();
            process_checkNew_File = new Thread(process_checkNew_File_);
            process_checkNew_File.Start();
            while (true)
            {
                try
                {
                    getDevice();
                    Console.WriteLine("Load device");
                    // The prune matches against the list just loaded. An empty list means the load
                    // failed or returned no rows, and no folder is deleted on this pass.
                    if (listDevice_temp.Count > 0)
                    {
                        listDevice = listDevice_temp;
                    }
                    else
                    {
                        Thread.Sleep(180000);
                        continue;
                    }
                    // Each device's media lives in a folder named after its Imei directly under
                    // the executable's base directory.
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    DirectoryInfo di = new DirectoryInfo(path);
                    DirectoryInfo[] diar1 = di.GetDirectories();
                    foreach (DirectoryInfo dri in diar1)
                    {
                        // Exact, case-sensitive match of folder name against Imei; FirstOrDefault
                        // gives null when no device has that Imei.
                        Models.tblcamera_opt device = listDevice.Where(m => m.Imei.Equals(dri.Name)).FirstOrDefault();
                        if (device == null)
                        {
                            // These two folder names are kept although no device uses them.
                            if (dri.Name == "Source" || dri.Name == "UpdateCode")
                            {
                                continue;
                            }
                            // Recursive delete, so the Video, Image and Backup trees inside go
                            // with it. A failure here jumps to the catch below, and the remaining
                            // folders wait for the next pass.
                            dri.Delete(true);
                            Console.WriteLine("Device not in system (delete): " + dri.Name);
                            continue;
                        }
                    }
                    Thread.Sleep(180000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Main: " + ex.Message);
                    Thread.Sleep(180000);
                }
            }
        }
        /// <summary>
        /// Every 60 seconds, checks each device's folders for today, stamps the newest image
        /// through setText, and sends one batch of UPDATE statements for every device whose newest
        /// file time differs from the stored one. Video and Image have separate try blocks, so a
        /// failure in one still lets the other be checked.
        /// </summary>
        private static void process_checkNew_File_(object obj)
        {
            while (true)
            {
                try
                {
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    // Only today's date folder is looked at; a device with no folder for today
                    // adds no statement.
                    string textdate = DateTime.Now.ToString("yyyyMMdd");
                    if (listDevice_temp.Count > 0)
                    {
                        listDevice = listDevice_temp;
                        Console.WriteLine("Load all device success at process_checkNew_File_.");
                    }
                    else
                    {
                        Console.WriteLine("Get device fail.");
                        Thread.Sleep(20000);
                        continue;
                    }
                    // Statements for all devices pile up here, each ending in a semicolon, and go
                    // to the database in one call after the loop.
                    string sql = "";
                    for (int i = 0; i < listDevice.Count; i++)
                    {
                        try
                        {
                            path = AppDomain.CurrentDomain.BaseDirectory;
                            path = path + listDevice[i].Imei;
                            if (Directory.Exists(path))
                            {
                                try
                                {
                                    string path_video = path + "\\Video";
                                    if (Directory.Exists(path_video))
                                    {
                                        path_video = path_video + "\\" + textdate;
                                        if (Directory.Exists(path_video))
                                        {
                                            DirectoryInfo oDir = new DirectoryInfo(path_video);
                                            // Newest clip by creation time. First throws when the
                                            // folder holds no .mp4; the catch below logs that and
                                            // the image check still runs.
                                            FileInfo lastFileMP4 = oDir.GetFiles("*.mp4").OrderByDescending(f => f.CreationTime).First();
                                            if (lastFileMP4 != null)
                                            {
                                                // DateTime equality compares ticks, so any
                                                // difference from the stored DateSave_Video adds a
                                                // statement.
                                                if (!lastFileMP4.CreationTime.Equals(listDevice[i].DateSave_Video))
                                                {
                                                    // The time goes in as text in yyyy-MM-dd HH:mm:ss
                                                    // form, and DeviceID as its number.
                                                    sql += "update tblcamera_opt op set op.DateSave_Video = '" + lastFileMP4.CreationTime.ToString("yyyy-MM-dd HH:mm:ss")
                                                            + "'  where op.DeviceID =" + listDevice[i].DeviceID.ToString() + "; ";
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Err line 157: " + ex.Message);
                                }
                                try
                                {
                                    string path_ = path + "\\Image";
                                    if (Directory.Exists(path_))
                                    {
                                        path_ = path_ + "\\" + textdate;
                                        if (Directory.Exists(path_))
                                        {
                                            DirectoryInfo oDir = new DirectoryInfo(path_);
                                            // Picks the newest .jpg by last write time, but
                                            // compares its creation time with DateSave_Img. An
                                            // empty folder makes First throw and lands in the
                                            // catch below.
                                            FileInfo lastFile = oDir.GetFiles("*.jpg").OrderByDescending(f => f.LastWriteTime).First();
                                            if (lastFile != null)
                                            {
                                                if (!lastFile.CreationTime.Equals(listDevice[i].DateSave_Img))
                                                {
                                                    // setText renames the file to *_edited.jpg. The next
                                                    // pass then finds that name and leaves it unstamped,
                                                    // because of the "edited" check. The name recorded is
                                                    // the one the file has on disk after it.
                                                    setText(listDevice[i], lastFile, textdate);
                                                    // File.Move leaves lastFile's Name unchanged, so
                                                    // this looks at the disk: if the original name still
                                                    // exists, setText returned or failed before the
                                                    // rename and that name is kept.
                                                    string lastname = File.Exists(lastFile.FullName) ? lastFile.Name : lastFile.Name.Replace(".jpg", "_edited.jpg");

                                                    // The file name goes through
                                                    // MySqlHelper.EscapeString because it sits inside a
                                                    // quoted SQL literal.
                                                    sql += "update tblcamera_opt op set op.DateSave_Img = '" + lastFile.CreationTime.ToString("yyyy-MM-dd HH:mm:ss") + "', op.lastname= '" + MySqlHelper.EscapeString(lastname)
                                                        + "' where op.DeviceID =" + listDevice[i].DeviceID.ToString() + "; ";
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Err line 180: " + ex.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    if (sql.Length > 0)
                    {
                        // Reached only when at least one device changed.
                        string ConnectionStringKHNDB4 = ConfigurationManager.ConnectionStrings["khndb4_t"].ConnectionString;
                        // A connection of this thread's own: Main's getDevice uses the shared user_sv.
                        Services_khndb4 user_sv = new Services_khndb4(ConnectionStringKHNDB4);
                        // If this throws, the outer catch logs it; sql is rebuilt from the files
                        // and the unchanged listDevice on the next pass.
                        user_sv.update_datesave_video_img(sql);
                        user_sv.closeConnect();
                        sql = "";
                    }
                    Console.WriteLine("Wait 20s when end for devices (process_checkNew_File_)");
                    Thread.Sleep(60000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Err process_checkNew_File_: " + ex.Message);
                    Thread.Sleep(60000);
                }
            }
        }
        /// <summary>
        /// Draws a caption onto one image, writes it back over the same file and renames it to end
        /// in _edited.jpg. Returns at once for a device whose Imei starts with DVR and for a name
        /// already containing edited. Every exception is swallowed, so the caller carries on
        /// regardless.
        /// </summary>
        private static void setText(Models.tblcamera_opt device, FileInfo fileItem, string date_)
        {
            try
            {
                string filename = fileItem.Name;
                string imei = device.Imei;
                string vehicleNumber = device.VehicleNumber;
                if (imei.StartsWith("DVR") || filename.Contains("edited"))
                    return;
                // Name split on underscores with empty parts dropped. Example:
                // 093000_1_10.5_20.5_40.jpg gives 093000, 1, 10.5, 20.5, 40; the first is joined
                // to today's date as the time, the third to fifth become lat, long and speed, the
                // second is not used.
                string[] txtOnFrame = filename.Replace(".jpg", "").Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

                Models._obj_dataGPS _obj_data = new Models._obj_dataGPS();
                _obj_data._vehicleNumber = vehicleNumber;
                _obj_data._time = date_ + " " + txtOnFrame[0];
                _obj_data._lat = txtOnFrame.Length > 2 ? txtOnFrame[2] : "";
                _obj_data._long = txtOnFrame.Length > 3 ? txtOnFrame[3] : "";
                _obj_data._speed = txtOnFrame.Length > 4 ? txtOnFrame[4] : "";
                _obj_data._namedriver = device.namedriver;
                _obj_data._driverid = device.driverid;

                // Image.FromFile holds the file open until Dispose, which is why the original is
                // disposed right after resizing and before the same path is opened for writing.
                Image image = Image.FromFile(fileItem.FullName);
                Point loc = new Point(50, 30);
                Point locdriver = new Point(50, 80);
                PointF firstLocation = loc;
                PointF secondLocation = locdriver;

                // Every stamped image comes out 1280x720, whatever its source size.
                Bitmap resized = ResizeImage(image, 1280, 720);
                image.Dispose();

                Bitmap newImage;
                using (Bitmap bitmap = resized)
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        using (Font arialFont = new Font("Arial", 15))
                        {
                            // Picks the first caption line. Since empty parts are dropped, lat is
                            // empty only with two or fewer tokens, which gives the plain form;
                            // three or four tokens give the long form; five or more give the speed
                            // form, as in the example above.
                            if (_obj_data._lat.Length > 0)
                            {
                                if (txtOnFrame.Length > 4)
                                    graphics.DrawString(_obj_data._tostring_txt1LongSpeed(), arialFont, Brushes.White, firstLocation);
                                else
                                    graphics.DrawString(_obj_data._tostring_txt1Long(), arialFont, Brushes.White, firstLocation);
                            }
                            else
                            {
                                graphics.DrawString(_obj_data._tostring_txt1(), arialFont, Brushes.White, firstLocation);
                            }
                            // The driver line goes 50 pixels lower, at (50, 80), and only when its
                            // text is not empty.
                            if (!string.IsNullOrEmpty(_obj_data._tostring_txt_driver())) graphics.DrawString(_obj_data._tostring_txt_driver(), arialFont, Brushes.White, secondLocation);
                        }
                    }
                    // Copy taken before the using block disposes the drawn bitmap.
                    newImage = new Bitmap(bitmap);
                }
                MemoryStream memory = new MemoryStream();
                newImage.Save(memory, ImageFormat.Jpeg);

                newImage.Dispose();
                // FileMode.Create truncates the original, so the JPEG replaces it in place before
                // the rename.
                using (FileStream fs = new FileStream(fileItem.FullName, FileMode.Create))
                {
                    memory.WriteTo(fs);
                    fs.Close();
                }
                memory.Close();

                File.Move(fileItem.FullName, fileItem.FullName.Replace(".jpg", "_edited.jpg"));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Draws the whole source stretched onto a new bitmap of exactly width by height, so the
        /// aspect ratio is not kept: 1920x1080 scales by 2/3 both ways to 1280x720, while 640x480
        /// is stretched 2x wide and 1.5x high. The caller disposes the result; the source stays
        /// open.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            // Copies the source DPI into the new bitmap's metadata.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes pixels over the destination instead of blending them with its
                // blank, transparent start.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.Default;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors the source past its edges for sampling, which keeps a
                    // faint border from forming along the sides while scaling.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }
        /// <summary>
        /// Opens a connection from the khndb4_t connection string, reads every tblcamera_opt row
        /// into listDevice_temp and closes it. All exceptions are swallowed: if the read throws,
        /// listDevice_temp keeps its previous list, and callers cannot tell that apart from a fresh
        /// load.
        /// </summary>
        private static void getDevice()
        {
            try
            {
                string ConnectionStringKHNDB4 = ConfigurationManager.ConnectionStrings["khndb4_t"].ConnectionString;
                user_sv = new Services_khndb4(ConnectionStringKHNDB4);
                listDevice_temp = user_sv.sp_get_all_tblcamera_opt();
                user_sv.closeConnect();
            }
            catch
            {
            }

        }
        static void ProcessFileTest(Object filename_)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString() + " recieved: " + filename_ + " thread count is: ");
                string fileMP4 = @"B:\NetCamCenter\video.1\20210426_01\ASF\test.mp4";
                var ffMpeg = new NReco.VideoConverter.FFMpegConverter();
                ffMpeg.ConvertMedia(@"B:\NetCamCenter\video.1\20210426_01\ASF\1_04-26-2021-11_02_24_h264.asf", fileMP4, "mp4");
                Console.WriteLine("Convert successfull");
                Thread.Sleep(2000);
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Decrement(ref workingCounter);
                Interlocked.Increment(ref processedCounter);
            }
        }

        /// <summary>
        /// Once per calendar day, deletes the date folders no longer kept for each device. time_now
        /// and dateDelta start a day apart, so the first pass runs at startup; after it both hold
        /// the same date and the loop sleeps an hour at a time until time_now reaches the next day.
        /// </summary>
        private static void process_Delete_File(object obj)
        {
            DateTime time_now = DateTime.Now;
            DateTime dateDelta = time_now.AddDays(-1);
            while (true)
            {
                try
                {
                    if (!time_now.Date.Equals(dateDelta.Date))
                    {
                        string path = "";
                        if (listDevice_temp.Count > 0)
                        {
                            listDevice = listDevice_temp;
                        }
                        else
                        {
                            Thread.Sleep(20000);
                            continue;
                        }
                        // The day counts as done only once a device list is at hand.
                        dateDelta = time_now;
                        for (int i = 0; i < listDevice.Count; i++)
                        {
                            listDate = new List<string>();
                            listDate.Add(DateTime.Now.ToString("yyyyMMdd"));
                            // Runs once, with j = -1, so listDate holds today and yesterday.
                            for (int j = -1; j < 0; j++)
                            {
                                listDate.Add(DateTime.Now.AddDays(j).ToString("yyyyMMdd"));
                            }
                            listDateimg = new List<string>();
                            listDateimg.Add(DateTime.Now.ToString("yyyyMMdd"));
                            // j runs from -15 to -1, adding 15 days to today's for 16 names.
                            for (int j = -15; j < 0; j++)
                            {
                                listDateimg.Add(DateTime.Now.AddDays(j).ToString("yyyyMMdd"));
                            }
                            Console.WriteLine($"{i}/{listDevice.Count} Process delete imei: {listDevice[i].Imei}");
                            path = AppDomain.CurrentDomain.BaseDirectory;
                            path = path + "\\" + listDevice[i].Imei;
                            if (Directory.Exists(path))
                            {
                                //video
                                string path_ = path + "\\Video";
                                if (Directory.Exists(path_))
                                {
                                    DirectoryInfo di = new DirectoryInfo(path_);
                                    DirectoryInfo[] diar = di.GetDirectories();
                                    foreach (DirectoryInfo dri in diar)
                                    {
                                        try
                                        {
                                            // Any subfolder whose name is not one of these dates
                                            // is deleted, non-date names included. A folder that
                                            // fails to delete is skipped and tried again on the
                                            // next daily pass.
                                            var text = listDate.Where(m => m.Equals(dri.Name)).FirstOrDefault();
                                            if (text == null)
                                            {
                                                dri.Delete(true);
                                                Console.WriteLine("Delete Complete folder Video: " + dri.Name);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                path_ = path + "\\Image";
                                if (Directory.Exists(path_))
                                {
                                    DirectoryInfo di = new DirectoryInfo(path_);
                                    DirectoryInfo[] diar = di.GetDirectories();
                                    foreach (DirectoryInfo dri in diar)
                                    {
                                        try
                                        {
                                            // Same rule for images, with the 16-day list.
                                            var text = listDateimg.Where(m => m.Equals(dri.Name)).FirstOrDefault();
                                            if (text == null)
                                            {
                                                dri.Delete(true);
                                                Console.WriteLine("Delete Complete folder Image: " + dri.Name);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Waiting delete.....");
                        // time_now is read after the sleep, so a new day is noticed within about
                        // an hour.
                        Thread.Sleep(3600000);
                        time_now = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("process_Delete_File: " + ex.Message);
                    // After an error the loop waits 3 minutes; if dateDelta was already updated,
                    // the devices not yet reached wait for the next day's pass.
                    Thread.Sleep(180000);
                }
            }
        }
        /// <summary>
        /// Same dispatch as process_Convert_File_, but for Backup\Video under each device, where
        /// every subfolder is processed, not only today's. Each folder's conversions are waited for
        /// before the next folder, and a pass ends with a 20-second sleep.
        /// </summary>
        private static void process_Convert_File_Backup(object obj)
        {
            while (true)
            {
                try
                {
                    //get path
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    string textdate = DateTime.Now.ToString("yyyyMMdd");
                    Console.WriteLine("Get all device success.");
                    int index = 0;
                    if (listDevice_temp.Count > 0)
                    {
                        listDevice = listDevice_temp;
                    }
                    else
                    {
                        Console.WriteLine("Get device fail.");
                        Thread.Sleep(20000);
                        continue;
                    }
                    for (int i = 0; i < listDevice.Count; i++)
                    {
                        Console.WriteLine($"{i}/{listDevice.Count} Process convert imei: {listDevice[i].Imei}");

                        path = AppDomain.CurrentDomain.BaseDirectory;
                        path = path + "\\" + listDevice[i].Imei;
                        path += "\\Backup";
                        if (Directory.Exists(path))
                        {
                            path += "\\Video\\";
                            if (Directory.Exists(path))
                            {
                                // Every subfolder is taken, whatever its name.
                                string[] sFileDateBackup = Directory.GetDirectories(path);
                                foreach (string item_DateBackup in sFileDateBackup)
                                {
                                    path = item_DateBackup;
                                    if (Directory.Exists(path))
                                    {
                                        DirectoryInfo di = new DirectoryInfo(path);
                                        List<FileInfo> allfiles = di.GetFiles("*.avi").ToList();
                                        int files_cnt = allfiles.Count();
                                        List<Thread> folderThreads = new List<Thread>();
                                        if (files_cnt < 1)
                                        {
                                            Console.WriteLine("No File Backup for imei: " + listDevice[i].Imei);
                                            // continue moves on to the next backup folder of the
                                            // same device.
                                            continue;
                                        }
                                        //loop
                                        for (int iFile = allfiles.Count - 1; iFile >= 0; iFile--)
                                        {
                                            try
                                            {
                                                try
                                                {
                                                    // Only a file of at most 51,200 bytes that is also
                                                    // at least 15 minutes old is renamed to .Err and not
                                                    // converted. Example: 40,000 bytes and 20 minutes
                                                    // old goes to .Err; 40,000 bytes and 5 minutes old
                                                    // is converted.
                                                    if (allfiles[iFile].Length <= (1024 * 50) && DateTime.Now.Subtract(allfiles[iFile].CreationTime).TotalMinutes >= 15)
                                                    {
                                                        Console.WriteLine("File Backup error, <10kb Tren: " + listDevice[i].Imei);
                                                        allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                                        continue;
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    // If reading the size or time fails, the file is
                                                    // renamed to .Err too; if that rename throws, the
                                                    // outer catch below handles it.
                                                    Console.WriteLine("Convert Method Backup: " + exc.Message);
                                                    allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                                    continue;
                                                }
                                                // One convert loop at a time takes a slot, so the two
                                                // never pass the wait together or start in the same slot.
                                                lock (th)
                                                {
                                                    // If the scan below finds neither a null nor a
                                                    // Stopped slot, index keeps this counter value.
                                                    index = workingCounter;
                                                    // Sleeping with the lock held makes the other
                                                    // convert loop wait at the lock as well, until a
                                                    // ProcessFile ends and lowers the count below 5.
                                                    while (workingCounter == workingLimit)
                                                    {
                                                        Thread.Sleep(100);
                                                    }
                                                    if (workingCounter != workingLimit)
                                                    {
                                                        // First free slot wins. Example: slots 0 and 1
                                                        // running, 2 Stopped, 3 and 4 null gives index 2.
                                                        for (int j = 0; j < workingLimit; j++)
                                                        {
                                                            if (th[j] != null)
                                                            {
                                                                if (th[j].ThreadState == ThreadState.Stopped)
                                                                {
                                                                    index = j;
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                index = j;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    ParameterizedThreadStart operations = new ParameterizedThreadStart(ProcessFile);
                                                    th[index] = new Thread(operations);
                                                    // The FileInfo itself is the thread argument;
                                                    // ProcessFile casts it back.
                                                    th[index].Start(allfiles[iFile]);
                                                    // Kept so the wait below covers only this folder's
                                                    // threads.
                                                    folderThreads.Add(th[index]);
                                                    Interlocked.Increment(ref workingCounter);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                try
                                                {
                                                    Console.WriteLine("File Backup err: " + allfiles[iFile].FullName + " " + ex.Message);
                                                    // On a dispatch failure, the thread in slot index is
                                                    // aborted if still running, the file is renamed to
                                                    // .Err, and break leaves the rest of this folder for
                                                    // the next pass.
                                                    if (th[index].IsAlive) th[index].Abort();
                                                    allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                                }
                                                catch (Exception exc)
                                                {
                                                    Console.WriteLine("File Backup err1: " + allfiles[iFile].FullName + " " + exc.Message);
                                                }
                                                break;
                                            }
                                        }
                                        // Waits until every conversion started for this folder has
                                        // ended, so the next pass lists no clip still converting.
                                        while (folderThreads.Any(t => t.IsAlive))
                                        {
                                            Thread.Sleep(100);
                                        }
                                        Console.WriteLine("Work Backup completed!");
                                    }
                                }
                            }
                        }
                    }
                    Thread.Sleep(20000);
                }
                catch (IndexOutOfRangeException ex)
                {
                    // Only these two exception types are caught at this level; either one ends the
                    // pass and a new one starts after 20 seconds.
                    Console.WriteLine("process_Convert_File_ Backup: " + ex.Message);
                    Thread.Sleep(20000);
                }
                catch (NullReferenceException ex)
                {
                    Console.WriteLine(ex.Message);
                    Thread.Sleep(20000);
                }
            }
        }
        /// <summary>
        /// Converts each device's .avi clips in today's Video\yyyyMMdd folder to .mp4, up to five
        /// at once across both convert loops, and waits for that folder's conversions before the
        /// next device. A file whose conversion fails stays .avi and is tried again on the next
        /// pass, 20 seconds after the last device.
        /// </summary>
        private static void process_Convert_File_(object obj)
        {
            while (true)
            {
                try
                {
                    //get path
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    string textdate = DateTime.Now.ToString("yyyyMMdd");
                    Console.WriteLine("Get all device success.");
                    int index = 0;
                    if (listDevice_temp.Count > 0)
                    {
                        listDevice = listDevice_temp;
                    }
                    else
                    {
                        Console.WriteLine("Get device fail.");
                        Thread.Sleep(20000);
                        continue;
                    }
                    for (int i = 0; i < listDevice.Count; i++)
                    {
                        Console.WriteLine($"{i}/{listDevice.Count} Process convert imei: {listDevice[i].Imei}");

                        path = AppDomain.CurrentDomain.BaseDirectory;
                        path = path + "\\" + listDevice[i].Imei;
                        if (Directory.Exists(path))
                        {
                            path += "\\Video";
                            if (Directory.Exists(path))
                            {
                                // Only today's folder; clips left in earlier date folders are not
                                // converted by this loop.
                                path = path + "\\" + textdate;
                                if (Directory.Exists(path))
                                {
                                    DirectoryInfo di = new DirectoryInfo(path);
                                    List<FileInfo> allfiles = di.GetFiles("*.avi").ToList();
                                    int files_cnt = allfiles.Count();
                                    List<Thread> folderThreads = new List<Thread>();
                                    if (files_cnt < 1)
                                    {
                                        Console.WriteLine("No File for imei: " + listDevice[i].Imei);
                                        // continue moves on to the next device.
                                        continue;
                                    }
                                    //loop
                                    for (int iFile = allfiles.Count - 1; iFile >= 0; iFile--)
                                    {
                                        try
                                        {
                                            try
                                            {
                                                // Same size and age rule as the backup loop: at most
                                                // 51,200 bytes and 15 or more minutes old means
                                                // .Err.
                                                if (allfiles[iFile].Length <= (1024 * 50) && DateTime.Now.Subtract(allfiles[iFile].CreationTime).TotalMinutes >= 15)
                                                {
                                                    Console.WriteLine("File error, <10kb Tren: " + listDevice[i].Imei);
                                                    allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                                    continue;
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                Console.WriteLine("Convert Method: " + exc.Message);
                                                allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                                continue;
                                            }
                                            // One convert loop at a time takes a slot, so the two
                                            // never pass the wait together or start in the same slot.
                                            lock (th)
                                            {
                                                index = workingCounter;
                                                // Waits, lock held, while all five slots are busy.
                                                while (workingCounter == workingLimit)
                                                {
                                                    Thread.Sleep(100);
                                                }
                                                if (workingCounter != workingLimit)
                                                {
                                                    for (int j = 0; j < workingLimit; j++)
                                                    {
                                                        if (th[j] != null)
                                                        {
                                                            if (th[j].ThreadState == ThreadState.Stopped)
                                                            {
                                                                index = j;
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            index = j;
                                                            break;
                                                        }
                                                    }
                                                }
                                                ParameterizedThreadStart operations = new ParameterizedThreadStart(ProcessFile);
                                                th[index] = new Thread(operations);
                                                th[index].Start(allfiles[iFile]);
                                                folderThreads.Add(th[index]);
                                                Interlocked.Increment(ref workingCounter);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            try
                                            {
                                                Console.WriteLine("File err: " + allfiles[iFile].FullName + " " + ex.Message);
                                                // Same recovery as the backup loop: abort, rename to
                                                // .Err, and leave the folder until the next pass.
                                                if (th[index].IsAlive) th[index].Abort();
                                                allfiles[iFile].MoveTo(allfiles[iFile].FullName.Replace(".avi", ".Err"));
                                            }
                                            catch (Exception exc)
                                            {
                                                Console.WriteLine("File err1: " + allfiles[iFile].FullName + " " + exc.Message);
                                            }
                                            break;
                                        }
                                    }
                                    // Waits until every conversion started for this folder has
                                    // ended, so the next pass lists no clip still converting.
                                    while (folderThreads.Any(t => t.IsAlive))
                                    {
                                        Thread.Sleep(100);
                                    }
                                    Console.WriteLine("Work completed!");
                                }
                            }
                        }
                    }
                    Thread.Sleep(20000);
                }
                catch (IndexOutOfRangeException ex)
                {
                    // As in the backup loop, either exception type ends the pass and a new one
                    // starts after 20 seconds.
                    Console.WriteLine("process_Convert_File_1: " + ex.Message);
                    Thread.Sleep(20000);
                }
                catch (NullReferenceException ex)
                {
                    Console.WriteLine(ex.Message);
                    Thread.Sleep(20000);
                }
            }
        }

        /// <summary>
        /// Thread body for one clip: writes an .mp4 of the same name next to the .avi with
        /// FFMpegConverter, and deletes the .avi only after the conversion returns, so a failed
        /// conversion leaves the source in place. The finally block lowers workingCounter and
        /// raises processedCounter every time, even when the file had already gone and nothing was
        /// converted.
        /// </summary>
        static void ProcessFile(Object filename_)
        {

            var file = (FileInfo)filename_;
            string fileAVI = file.FullName;
            try
            {
                Console.WriteLine(DateTime.Now.ToString() + " recieved: " + fileAVI + " thread count is: " + workingCounter);
                if (File.Exists(file.FullName))
                {
                    // Example: cam1.avi becomes cam1.mp4 in the same folder, which the check loop
                    // then finds by its *.mp4 pattern.
                    string fileMP4 = file.DirectoryName + "\\" + file.Name.Replace(".avi", ".mp4");
                    var ffMpeg = new NReco.VideoConverter.FFMpegConverter();
                    ffMpeg.ConvertMedia(fileAVI, fileMP4, "mp4");
                    File.Delete(fileAVI);
                    Console.WriteLine("Convert successfull file: " + file.Name + " ");
                }
                // The 2-second pause keeps the slot and the count held a little after each clip.
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Convert err: " + fileAVI + " " + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref workingCounter);
                Interlocked.Increment(ref processedCounter);
            }
        }
    }
}
