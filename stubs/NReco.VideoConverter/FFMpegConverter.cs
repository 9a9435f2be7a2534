// Stand-in for the NReco.VideoConverter package, which NuGet does not serve: only the member that
// Program.cs calls, handing the conversion to the machine's ffmpeg program.
using System;
using System.Diagnostics;
using System.IO;

namespace NReco.VideoConverter
{
    /// <summary>
    /// Converts media files with the ffmpeg program on the PATH.
    /// </summary>
    public class FFMpegConverter
    {
        /// <summary>
        /// Converts inputFile into outputFile in the given ffmpeg format, overwriting it. Throws
        /// when ffmpeg fails, so that the caller keeps its input.
        /// </summary>
        public void ConvertMedia(string inputFile, string outputFile, string format)
        {
            // ffmpeg is a separate process and does not see MONO_IOMAP: it gets full paths.
            ProcessStartInfo startInfo = new ProcessStartInfo("ffmpeg",
                "-nostdin -loglevel error -y -i \"" + Path.GetFullPath(inputFile) + "\" -f " + format
                + " \"" + Path.GetFullPath(outputFile) + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            using (Process ffmpeg = Process.Start(startInfo))
            {
                string error = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
                if (ffmpeg.ExitCode != 0)
                    throw new Exception("ffmpeg exited with " + ffmpeg.ExitCode + ": " + error);
            }
        }
    }
}
