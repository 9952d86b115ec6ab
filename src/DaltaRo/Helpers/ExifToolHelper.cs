using System;
using System.Diagnostics;
using System.IO;

namespace DaltaRo.Helpers
{
    /// <summary>
    /// Runs the exiftool program to write a copy of an image without any metadata.
    /// </summary>
    public static class ExifToolHelper
    {
        public static void StripAllMetadata(string fileName, string outputPath)
        {
            // exiftool cannot write these formats, so they are copied as they are.
            string ext = Path.GetExtension(fileName).ToLower();
            if (ext == ".bmp" || ext == ".ico")
            {
                File.Copy(fileName, outputPath, true);
                return;
            }

            // exiftool refuses to overwrite an existing output file.
            File.Delete(outputPath);

            var startInfo = new ProcessStartInfo("exiftool")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-all=");
            // A TIFF keeps its first image directory under -all=, so its common tags are deleted by name.
            startInfo.ArgumentList.Add("-CommonIFD0=");
            startInfo.ArgumentList.Add("-o");
            startInfo.ArgumentList.Add(outputPath);
            startInfo.ArgumentList.Add(fileName);

            using var process = Process.Start(startInfo);
            process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("exiftool failed: " + error.Trim());
            }
        }
    }
}
