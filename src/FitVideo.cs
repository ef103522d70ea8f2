/*
 * Re-encodes each input video as a two-pass H.264/AAC MP4 that fits under a target size, driving
 * ffmpeg and ffprobe as child processes. Main parses options and an optional trailing size, then
 * hands each path to ProcessOne. ProcessOne probes duration, dimensions and frame rate, chooses a
 * crop, and walks a ladder of shrinking maximum heights. At each height it derives a video bitrate
 * from the byte budget, runs both passes, and lowers the rate by 5% per attempt until the file
 * fits or the floor for that height is reached. Pass logs share a per-input temp prefix that is
 * deleted afterwards, and per-file failures are collected and reported together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class Program
{
    /// <summary>
    /// Default size in MB, replaced for every input by a trailing integer argument; ProcessOne
    /// multiplies it by 1024*1024, so 10 means 10,485,760 bytes.
    /// </summary>
    private const int TargetMB = 10;
    private const int AudioKbps = 96;
    /// <summary>
    /// Audio rate used on the lowest rung when the budget is too tight; it is subtracted from the
    /// budget before the video rate is recomputed.
    /// </summary>
    private const int MinAudioKbps = 32;
    /// <summary>
    /// Subtracted from the total bitrate together with the audio rate in
    /// ComputeStartingVideoBitrateKbps, so the starting video rate sits below the raw total.
    /// </summary>
    private const int BitrateOverheadKbps = 32;
    private const int MaxRetriesPerResolution = 8;
    /// <summary>
    /// Heights tried in order. ProcessOne clamps each to the source height and drops repeats, so
    /// int.MaxValue keeps the source height; a 600-line source yields 600, 540, 480, 360, 240.
    /// </summary>
    private static readonly int[] MaxHeightLadder =
    [
        int.MaxValue,
        1080,
        720,
        540,
        480,
        360,
        240
    ];
    /// <summary>
    /// Ratio used when neither -c nor -r is given; auto crop only narrows sources wider than this.
    /// </summary>
    private static readonly (int Width, int Height) DefaultCropRatio = (16, 9);
    /// <summary>
    /// When true, Exit waits for a key so the console window stays open after a drag-and-drop run.
    /// </summary>
    private const bool PauseAtEnd = true;

    private const string VideoCodec = "libx264";
    private const string AudioCodec = "aac";
    private const string Preset = "slower";
    /// <summary>
    /// Each oversized result cuts the video rate to floor(rate*0.95), e.g. 1000k, then 950k, then
    /// 902k.
    /// </summary>
    private const double RetryBitrateMultiplier = 0.95;

    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        if (args.Length == 0)
        {
            PrintUsage();
            return Exit(1);
        }

        var disableAudio = false;
        var disableCrop = false;
        (int Width, int Height)? requestedCropRatio = null;
        var parsedArgs = new List<string>();
        var endOfOptions = false;

        // Options are recognized only before "--"; after it every argument is taken as a path.
        // Before it, options and paths may be interleaved.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (!endOfOptions)
            {
                if (arg == "--")
                {
                    endOfOptions = true;
                    continue;
                }

                if (arg == "-a")
                {
                    disableAudio = true;
                    continue;
                }

                if (arg == "-c")
                {
                    disableCrop = true;
                    continue;
                }

                if (arg == "-r")
                {
                    if (i + 1 >= args.Length)
                    {
                        Console.Error.WriteLine("Option -r requires a crop ratio like 4:3.");
                        return Exit(1);
                    }

                    // Advancing i consumes the ratio argument here so it is not also added as a
                    // path.
                    var ratioArg = args[++i];
                    if (!TryParseAspectRatio(ratioArg, out var parsedCropRatio))
                    {
                        Console.Error.WriteLine("Crop ratio must be in W:H format using positive integers, for example 4:3.");
                        return Exit(1);
                    }

                    requestedCropRatio = parsedCropRatio;
                    continue;
                }
            }

            parsedArgs.Add(arg);
        }

        // -c turns cropping off while -r forces a crop, so the combination is rejected.
        if (disableCrop && requestedCropRatio.HasValue)
        {
            Console.Error.WriteLine("Options -c and -r cannot be used together.");
            return Exit(1);
        }

        if (parsedArgs.Count == 0)
        {
            PrintUsage();
            return Exit(1);
        }

        var targetMB = TargetMB;

        // A trailing integer counts as the size only when another argument remains, so a lone
        // argument like "50" is still treated as a path. A zero or negative trailing number is an
        // error, not a path.
        if (parsedArgs.Count >= 2 &&
            int.TryParse(parsedArgs[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTarget))
        {
            if (parsedTarget <= 0)
            {
                Console.Error.WriteLine("Target size must be a positive integer number of MB.");
                return Exit(1);
            }

            targetMB = parsedTarget;
            parsedArgs.RemoveAt(parsedArgs.Count - 1);

            if (parsedArgs.Count == 0)
            {
                PrintUsage();
                return Exit(1);
            }
        }

        // A copy beside the executable wins; otherwise the bare name is used if running it with
        // -version succeeds through PATH.
        var ffmpegPath = ResolveToolPath("ffmpeg.exe", "ffmpeg");
        var ffprobePath = ResolveToolPath("ffprobe.exe", "ffprobe");

        if (ffmpegPath is null || ffprobePath is null)
        {
            Console.Error.WriteLine("Could not find ffmpeg and ffprobe. Put them in the same folder as the EXE or add them to PATH.");
            return Exit(1);
        }

        var failures = new List<string>();
        // Each path is handled independently: an exception is recorded and the loop continues, so
        // one bad file makes the exit code 1 without stopping the others.
        foreach (var rawPath in parsedArgs)
        {
            try
            {
                // Strips stray quote characters around the path; relative paths resolve against
                // the current directory.
                var inputPath = Path.GetFullPath(rawPath.Trim('"'));
                if (!File.Exists(inputPath))
                {
                    throw new FileNotFoundException("Input file not found.", inputPath);
                }

                ProcessOne(ffmpegPath, ffprobePath, inputPath, targetMB, disableAudio, disableCrop, requestedCropRatio);
            }
            catch (Exception ex)
            {
                failures.Add($"{rawPath}: {ex.Message}");
                Console.Error.WriteLine($"\nFAILED: {rawPath}\n{ex.Message}");
            }
        }

        if (failures.Count == 0)
        {
            Console.WriteLine("\nAll files completed successfully.");
            return Exit(0);
        }

        Console.Error.WriteLine("\nFinished with errors:");
        foreach (var failure in failures)
        {
            Console.Error.WriteLine($"- {failure}");
        }

        return Exit(1);
    }

    private static void ProcessOne(string ffmpegPath, string ffprobePath, string inputPath, int targetMB, bool disableAudio, bool disableCrop, (int Width, int Height)? requestedCropRatio)
    {
        Console.WriteLine($"\n{new string('=', 72)}\nInput:  {inputPath}");
        var (duration, sourceWidth, sourceHeight, sourceFrameRate) = ProbeMediaInfo(ffprobePath, inputPath);

        if (duration <= 0)
        {
            throw new InvalidOperationException("Could not determine media duration.");
        }

        // Long arithmetic keeps large MB targets from overflowing int.
        var targetBytes = targetMB * 1024L * 1024L;
        var outputDir = Path.GetDirectoryName(inputPath) ?? Directory.GetCurrentDirectory();
        // The output goes beside the input as <name>_<N>MB.mp4, and any existing file of that name
        // is deleted before each attempt.
        var outputPath = Path.Combine(outputDir, $"{Path.GetFileNameWithoutExtension(inputPath)}_{targetMB}MB.mp4");
        // A GUID in the prefix keeps inputs with the same file name from sharing ffmpeg pass logs
        // in the temp folder.
        var tempPassLogPrefix = Path.Combine(Path.GetTempPath(), $"fitvideo_{Path.GetFileNameWithoutExtension(inputPath)}_{Guid.NewGuid():N}");

        (int Width, int Height)? desiredCropRatio = disableCrop ? null : requestedCropRatio ?? DefaultCropRatio;
        // -c gives no crop. -r uses GetForcedCrop, which may trim either dimension. Otherwise
        // GetAutoCrop with 16:9 trims only the width of wider sources. A null crop encodes the
        // full frame.
        var crop = desiredCropRatio is null
            ? null
            : requestedCropRatio is null
                ? GetAutoCrop(sourceWidth, sourceHeight, desiredCropRatio.Value)
                : GetForcedCrop(sourceWidth, sourceHeight, desiredCropRatio.Value);

        Console.WriteLine(
            $"Output: {outputPath}\n" +
            $"Target: {targetMB} MB ({targetBytes:N0} bytes)\n" +
            $"Source: {sourceWidth}x{sourceHeight}, {duration:F2}s, {sourceFrameRate:F3} fps\n" +
            $"Audio: {(disableAudio ? "disabled" : "enabled")}\n" +
            $"Crop: {DescribeCrop(disableCrop, requestedCropRatio, crop)}");

        try
        {
            foreach (var maxHeight in MaxHeightLadder.Select(h => Math.Min(h, sourceHeight)).Distinct())
            {
                // The resolution follows the cropped frame when there is one, capped at this
                // rung's height.
                var resolution = CalculateOutputResolution(sourceWidth, sourceHeight, maxHeight, crop);
                var selectedAudioKbps = disableAudio ? 0 : GetAudioBitrateKbps(resolution.Height);
                var minVideoKbps = GetMinVideoBitrateKbps(resolution.Height);
                // The starting rate depends only on size, duration and audio rate, so every rung
                // starts from the same budget and only the floor differs.
                var videoKbps = ComputeStartingVideoBitrateKbps(targetBytes, duration, selectedAudioKbps);

                // A rung whose budget is below its floor is skipped without encoding, except at
                // 240 lines or less. Example: 10 MB over 600 s gives about 139.8k total; at 240
                // lines with 64k audio that leaves 43.8k, raised to 50k, below the 180k floor.
                // Audio then drops to 32k, giving 75k video, and the rung is encoded anyway.
                if (videoKbps < minVideoKbps)
                {
                    Console.WriteLine($"\nSkipping {resolution.Width}x{resolution.Height}: budget {videoKbps}k is below floor {minVideoKbps}k.");
                    if (resolution.Height <= 240)
                    {
                        selectedAudioKbps = Math.Min(selectedAudioKbps, MinAudioKbps);
                        videoKbps = ComputeStartingVideoBitrateKbps(targetBytes, duration, selectedAudioKbps);
                        if (videoKbps < minVideoKbps)
                        {
                            Console.WriteLine($"\nTrying {resolution.Width}x{resolution.Height} anyway: budget {videoKbps}k is below floor {minVideoKbps}k.");
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                for (var attempt = 1; attempt <= MaxRetriesPerResolution; attempt++)
                {
                    Console.WriteLine($"\nTrying {resolution.Width}x{resolution.Height} @ {videoKbps}k video bitrate (attempt {attempt}/{MaxRetriesPerResolution})...");

                    // Removing any earlier file first means the size read below belongs to this
                    // attempt.
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    // Clears the previous attempt's logs so pass 1 writes fresh statistics under
                    // the same prefix.
                    CleanupPassLogs(tempPassLogPrefix);
                    // Only an output exactly 240 lines high from a source above 30 fps is halved,
                    // e.g. 59.94 to 29.97.
                    var outputFrameRate = GetOutputFrameRate(sourceFrameRate, resolution.Height);

                    // Pass 1 has no output path, so it writes only the log; pass 2 reads that log
                    // under the same prefix and writes the file. Reversing them would leave pass 2
                    // without statistics.
                    RunPass(ffmpegPath, inputPath, tempPassLogPrefix, null, resolution, crop, videoKbps, selectedAudioKbps, outputFrameRate, disableAudio);
                    RunPass(ffmpegPath, inputPath, tempPassLogPrefix, outputPath, resolution, crop, videoKbps, selectedAudioKbps, outputFrameRate, disableAudio);

                    var actualBytes = new FileInfo(outputPath).Length;
                    Console.WriteLine($"Result: {actualBytes / 1024d / 1024d:F2} MB");

                    // Returning from inside try still runs the finally block, so the logs are
                    // removed on success too.
                    if (actualBytes <= targetBytes)
                    {
                        Console.WriteLine("Success.");
                        return;
                    }

                    // The reduced rate never goes below 50k. It is retried on the same rung only
                    // while it stays at or above the floor; with a 350k floor, 360k becomes 342k
                    // and falls through.
                    var nextVideoKbps = Math.Max(50, (int)Math.Floor(videoKbps * RetryBitrateMultiplier));
                    if (nextVideoKbps >= minVideoKbps)
                    {
                        videoKbps = nextVideoKbps;
                        continue;
                    }

                    // On the lowest rung with audio still above 32k, audio drops to 32k and video
                    // resets to the floor for another attempt. Afterwards audio equals
                    // MinAudioKbps, so this branch cannot repeat.
                    if (resolution.Height <= 240 && selectedAudioKbps > MinAudioKbps)
                    {
                        selectedAudioKbps = MinAudioKbps;
                        videoKbps = minVideoKbps;
                        continue;
                    }

                    // Leaving the attempt loop moves to the next rung. When the ladder runs out,
                    // the exception after the try block is thrown.
                    Console.WriteLine($"\nSkipping {resolution.Width}x{resolution.Height}: budget {nextVideoKbps}k is below floor {minVideoKbps}k.");
                    break;
                }
            }
        }
        finally
        {
            // Runs on success and when ffmpeg or file access throws, so the temp logs are removed
            // in every case.
            CleanupPassLogs(tempPassLogPrefix);
        }

        throw new InvalidOperationException("Could not get under the target size with the current ladder and bitrate floors.");
    }

    private static (double Duration, int Width, int Height, double FrameRate) ProbeMediaInfo(string ffprobePath, string inputPath)
    {
        // Each property comes from a separate ffprobe call with captured stdout. nokey=1 leaves
        // only the value, which is parsed with invariant culture because ffprobe prints a period
        // decimal separator.
        var durationText = Run(
            ffprobePath,
            $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 {Quote(inputPath)}",
            capture: true).Trim();

        if (!double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out var duration))
        {
            throw new InvalidOperationException($"ffprobe did not return a valid duration for '{inputPath}'. Output was: {durationText}");
        }

        var dimensionsText = Run(
            ffprobePath,
            $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0:s=x {Quote(inputPath)}",
            capture: true).Trim();

        // The csv writer with s=x prints e.g. "1920x1080"; anything but two integers, such as
        // empty output for a file with no video stream, is rejected.
        var dimensionParts = dimensionsText.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (dimensionParts.Length != 2 ||
            !int.TryParse(dimensionParts[0], out var sourceWidth) ||
            !int.TryParse(dimensionParts[1], out var sourceHeight))
        {
            throw new InvalidOperationException($"ffprobe did not return valid dimensions for '{inputPath}'. Output was: {string.Join('x', dimensionParts)}");
        }

        // avg_frame_rate is a fraction such as "30000/1001", which ParseFrameRate turns into about
        // 29.97. "0/0" parses to 0 and triggers the error below.
        var frameRateText = Run(
            ffprobePath,
            $"-v error -select_streams v:0 -show_entries stream=avg_frame_rate -of default=noprint_wrappers=1:nokey=1 {Quote(inputPath)}",
            capture: true).Trim();

        var sourceFrameRate = ParseFrameRate(frameRateText);
        if (sourceFrameRate <= 0)
        {
            throw new InvalidOperationException($"ffprobe did not return a valid frame rate for '{inputPath}'. Output was: {frameRateText}");
        }

        return (duration, sourceWidth, sourceHeight, sourceFrameRate);
    }

    private static void RunPass(string ffmpegPath, string inputPath, string passLogBase, string? outputPath, (int Width, int Height) resolution, (int Width, int Height)? crop, int videoKbps, int audioKbps, double? outputFrameRate, bool disableAudio)
    {
        // Only the first video stream is mapped. -noautorotate keeps the decoded frames in their
        // stored orientation, matching the width and height that ffprobe reported and that crop
        // and scale were computed from.
        var args = new List<string>
        {
            "-y",
            "-noautorotate",
            "-i", Quote(inputPath),
            "-map", "0:v:0",
            "-c:v", VideoCodec,
            "-b:v", $"{videoKbps}k",
            "-preset", Preset,
            "-vf", Quote(BuildVideoFilter(resolution, crop))
        };

        if (outputFrameRate is { } frameRate)
        {
            // The "0.########" format keeps up to eight decimals without trailing zeros, e.g.
            // 29.97002997.
            args.AddRange(["-r", frameRate.ToString("0.########", CultureInfo.InvariantCulture)]);
        }

        // Pass 1 always drops audio. On pass 2, "0:a:0?" makes the audio map optional, so inputs
        // without audio still encode.
        if (outputPath is null || disableAudio)
        {
            args.Add("-an");
        }
        else
        {
            args.AddRange([
                "-map", "0:a:0?",
                "-c:a", AudioCodec,
                "-b:a", $"{audioKbps}k"
            ]);
        }

        args.AddRange([
            "-pass", outputPath is null ? "1" : "2",
            "-passlogfile", Quote(passLogBase)
        ]);

        // Pass 1's mp4 output is sent to the NUL device and discarded; only its log matters.
        args.AddRange(outputPath is null ? ["-f", "mp4", "NUL"] : [Quote(outputPath)]);

        // Arguments are joined with spaces, so paths containing spaces depend on Quote.
        Run(ffmpegPath, string.Join(' ', args), capture: false);
    }

    /// <summary>
    /// Each return in Main goes through here, so the pause happens on every normal exit path.
    /// </summary>
    private static int Exit(int code)
    {
        if (PauseAtEnd)
        {
            Console.WriteLine("\nPress any key to close . . . ");
            Console.ReadKey(true);
        }

        return code;
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Drag one or more video files onto the EXE, or run it from a terminal like:");
        Console.WriteLine("  FitVideo.exe \"C:\\path\\video.mp4\"");
        Console.WriteLine("  FitVideo.exe -a -c \"C:\\path\\video.mp4\"");
        Console.WriteLine("  FitVideo.exe -r 4:3 \"C:\\path\\video.mp4\"");
        Console.WriteLine("  FitVideo.exe \"C:\\path\\video.mp4\" 50");
        Console.WriteLine($"\nDefault target size: {TargetMB} MB");
        Console.WriteLine("Options:");
        Console.WriteLine("  -a    Disable audio.");
        Console.WriteLine("  -c    Do not crop to 16:9.");
        Console.WriteLine("  -r    Crop to a specific aspect ratio, for example 4:3.");
        Console.WriteLine("If the last argument is a positive integer, it overrides the target size in MB for all input files.");
    }

    /// <summary>
    /// Example: a 1440x1080 crop at max height 720 gives height 720 and width round(1440*720/1080)
    /// = 960. Without a crop, the source aspect is used, and both sides are made even.
    /// </summary>
    private static (int Width, int Height) CalculateOutputResolution(int sourceWidth, int sourceHeight, int maxHeight, (int Width, int Height)? crop)
    {
        var sourceAspectWidth = crop?.Width ?? sourceWidth;
        var sourceAspectHeight = crop?.Height ?? sourceHeight;
        var targetHeight = MakeEven(Math.Min(sourceAspectHeight, maxHeight));
        var targetWidth = (int)Math.Round(sourceAspectWidth * (double)targetHeight / sourceAspectHeight);
        return (MakeEven(targetWidth), targetHeight);
    }

    /// <summary>
    /// Crop comes before scale, so the scale acts on the cropped region; with no x/y given, ffmpeg
    /// centres the crop.
    /// </summary>
    private static string BuildVideoFilter((int Width, int Height) resolution, (int Width, int Height)? crop)
    {
        var filters = new List<string>();

        if (crop is { } cropValue)
        {
            filters.Add($"crop={cropValue.Width}:{cropValue.Height}");
        }

        filters.Add($"scale={resolution.Width}:{resolution.Height}");

        return string.Join(',', filters);
    }

    /// <summary>
    /// Text for the Crop line of the summary, distinguishing disabled, forced, already-matching and
    /// unapplied auto crops.
    /// </summary>
    private static string DescribeCrop(bool disableCrop, (int Width, int Height)? requestedCropRatio, (int Width, int Height)? crop)
    {
        if (disableCrop)
        {
            return "disabled";
        }

        if (requestedCropRatio is { } requestedRatio)
        {
            return crop is null ? $"{FormatAspectRatio(requestedRatio)} (already matched)" : FormatAspectRatio(requestedRatio);
        }

        return crop is null ? $"auto {FormatAspectRatio(DefaultCropRatio)} (not applied)" : $"auto {FormatAspectRatio(DefaultCropRatio)}";
    }

    /// <summary>
    /// Narrower sources return null, so they are never trimmed vertically. Example: 2560x1200 at
    /// 16:9 gives floor(1200*1.777...) = 2133, made even to 2132, so the crop is 2132x1200.
    /// </summary>
    private static (int Width, int Height)? GetAutoCrop(int sourceWidth, int sourceHeight, (int Width, int Height) ratio)
    {
        var sourceAspect = (double)sourceWidth / sourceHeight;
        var targetAspect = (double)ratio.Width / ratio.Height;

        if (sourceAspect < targetAspect)
        {
            return null;
        }

        var targetWidth = MakeEven(Math.Min(sourceWidth, (int)Math.Floor(sourceHeight * targetAspect)));
        return targetWidth < sourceWidth ? (targetWidth, MakeEven(sourceHeight)) : null;
    }

    /// <summary>
    /// Wider sources lose width and taller ones lose height; within 1e-6 of the ratio there is no
    /// crop. Example: 1000x1000 at 16:9 gives floor(1000/1.777...) = 562, so the crop is 1000x562.
    /// </summary>
    private static (int Width, int Height)? GetForcedCrop(int sourceWidth, int sourceHeight, (int Width, int Height) ratio)
    {
        var sourceAspect = (double)sourceWidth / sourceHeight;
        var targetAspect = (double)ratio.Width / ratio.Height;

        if (Math.Abs(sourceAspect - targetAspect) < 0.000001)
        {
            return null;
        }

        if (sourceAspect > targetAspect)
        {
            var targetWidth = MakeEven(Math.Min(sourceWidth, (int)Math.Floor(sourceHeight * targetAspect)));
            return targetWidth < sourceWidth ? (targetWidth, MakeEven(sourceHeight)) : null;
        }

        var targetHeight = MakeEven(Math.Min(sourceHeight, (int)Math.Floor(sourceWidth / targetAspect)));
        return targetHeight < sourceHeight ? (MakeEven(sourceWidth), targetHeight) : null;
    }

    private static string FormatAspectRatio((int Width, int Height) ratio)
    {
        return $"{ratio.Width}:{ratio.Height}";
    }

    /// <summary>
    /// Splitting into at most two parts makes "4:3:1" yield "3:1" as the height, which fails to
    /// parse.
    /// </summary>
    private static bool TryParseAspectRatio(string value, out (int Width, int Height) ratio)
    {
        ratio = default;
        var parts = value.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) ||
            width <= 0 ||
            height <= 0)
        {
            return false;
        }

        ratio = (width, height);
        return true;
    }

    /// <summary>
    /// Bits over seconds, converted to kbps, minus audio and overhead. Example: 10 MB over 600 s is
    /// about 139.8k, and minus 96 and 32 leaves 11.8. The 50k minimum keeps long inputs at a
    /// positive rate; ProcessOne has already rejected zero durations.
    /// </summary>
    private static int ComputeStartingVideoBitrateKbps(long targetBytes, double durationSeconds, int audioKbps)
    {
        return Math.Max(50, (int)Math.Floor((targetBytes * 8.0) / durationSeconds / 1000.0 - audioKbps - BitrateOverheadKbps));
    }

    /// <summary>
    /// A rung whose budget is below this floor is skipped, except the lowest rung.
    /// </summary>
    private static int GetMinVideoBitrateKbps(int height)
    {
        return height switch
        {
            >= 1440 => 6000,
            >= 1080 => 3500,
            >= 720 => 1800,
            >= 540 => 1100,
            >= 480 => 600,
            >= 360 => 350,
            _ => 180
        };
    }

    /// <summary>
    /// 64k at 360 lines or less, AudioKbps above.
    /// </summary>
    private static int GetAudioBitrateKbps(int height)
    {
        return height switch
        {
            <= 240 => 64,
            <= 360 => 64,
            _ => AudioKbps
        };
    }

    /// <summary>
    /// Returns null at every height other than exactly 240, so RunPass adds no -r flag and the
    /// source rate is kept.
    /// </summary>
    private static double? GetOutputFrameRate(double sourceFrameRate, int targetHeight)
    {
        if (targetHeight == 240 && sourceFrameRate > 30.0)
        {
            return sourceFrameRate / 2.0;
        }

        return null;
    }

    /// <summary>
    /// Accepts "num/den" or a plain number; anything else, or a zero denominator with an unparsable
    /// whole string, yields 0.
    /// </summary>
    private static double ParseFrameRate(string value)
    {
        var fractionParts = value.Split('/', 2, StringSplitOptions.TrimEntries);
        if (fractionParts.Length == 2 &&
            double.TryParse(fractionParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
            double.TryParse(fractionParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) &&
            denominator != 0)
        {
            return numerator / denominator;
        }

        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ? rate : 0.0;
    }

    /// <summary>
    /// Clearing the low bit rounds odd values down, e.g. 1081 to 1080; values under 2 become 2.
    /// </summary>
    private static int MakeEven(int value)
    {
        return value < 2 ? 2 : value & ~1;
    }

    private static string? ResolveToolPath(string localName, string fallbackName)
    {
        var localPath = Path.Combine(AppContext.BaseDirectory, localName);
        if (File.Exists(localPath))
        {
            return localPath;
        }

        return CanStart(fallbackName) ? fallbackName : null;
    }

    /// <summary>
    /// Any exception, whether from a failed start or a nonzero exit, counts as unavailable.
    /// </summary>
    private static bool CanStart(string fileName)
    {
        try
        {
            Run(fileName, "-version", capture: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// In capture mode both streams are redirected, read to the end, and stderr is included in the
    /// failure message. Otherwise ffmpeg writes straight to the console, and a failure reports only
    /// the command line.
    /// </summary>
    private static string Run(string fileName, string arguments, bool capture = false)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = capture,
            RedirectStandardOutput = capture,
            RedirectStandardError = capture
        };

        // Process.Start can return null; that case becomes an exception here.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {fileName}.");

        if (!capture)
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Command failed: {fileName} {arguments}");
            }

            return string.Empty;
        }

        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Command failed: {fileName} {arguments}{Environment.NewLine}{stderr}");
        }

        return stdout;
    }

    /// <summary>
    /// Deletes every file in the temp folder whose name starts with the prefix, which covers
    /// whatever log files ffmpeg derived from it. ToArray snapshots the list before deletion
    /// begins.
    /// </summary>
    private static void CleanupPassLogs(string passLogBase)
    {
        var dir = Path.GetDirectoryName(passLogBase);
        if (dir is null || !Directory.Exists(dir))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(dir, Path.GetFileName(passLogBase) + "*").ToArray())
        {
            try
            {
                File.Delete(file);
            }
            catch
            {
                // Best-effort cleanup.
            }
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes, so it passes as one
    /// argument within the joined string.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}
