// Stand-in for the NReco.VideoConverter package: only what the site calls, done by Debian's ffmpeg.
using System;
using System.Diagnostics;
using System.Linq;

namespace NReco.VideoConverter
{
    public class ConcatSettings
    {
        public bool ConcatAudioStream { get; set; } = true;
    }

    public class FFMpegConverter
    {
        public void ConvertMedia(string inputFile, string outputFile, string outputFormat)
        {
            Run(new[] { "-i", inputFile, "-f", outputFormat, outputFile });
        }

        public void ConcatMedia(string[] inputFiles, string outputFile, string outputFormat, ConcatSettings settings)
        {
            bool audio = settings.ConcatAudioStream;
            var args = inputFiles.SelectMany(f => new[] { "-i", f }).ToList();
            string streams = string.Concat(inputFiles.Select((f, i) => "[" + i + ":v]" + (audio ? "[" + i + ":a]" : "")));
            args.AddRange(new[] { "-filter_complex", streams + "concat=n=" + inputFiles.Length + ":v=1:a=" + (audio ? "1[v][a]" : "0[v]"), "-map", "[v]" });
            if (audio)
                args.AddRange(new[] { "-map", "[a]" });
            args.AddRange(new[] { "-f", outputFormat, outputFile });
            Run(args);
        }

        static void Run(System.Collections.Generic.IEnumerable<string> args)
        {
            var info = new ProcessStartInfo("ffmpeg", "-nostdin -y -loglevel error " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // On a nonzero exit this throws a plain Exception carrying ffmpeg's error output,
                // whereas NReco throws its own FFMpegException.
                if (process.ExitCode != 0)
                    throw new Exception("ffmpeg failed: " + error);
            }
        }
    }
}
