/*
 * Runs the built FitVideo program end to end inside a pseudo-terminal, feeding it short videos
 * that ffmpeg generates in a fresh temporary directory. Each test checks the program's exit code,
 * its console text and the files it writes. Tests build their inputs with MakeVideo, launch the
 * program through RunFitVideo, which also answers the closing key prompt, and inspect results with
 * Probe. MakeVideo and Probe go through RunTool, which fails the test if the tool exits nonzero.
 * xUnit creates a new instance for each test, so every test gets its own workDir, which Dispose
 * deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Runs the built program as a user does, in a terminal made by script(1), on videos made with ffmpeg's lavfi sources.
public sealed class FitVideoTests : IDisposable
{
    /// <summary>
    /// The directory is created in the field initializer, so each test instance has one;
    /// RunFitVideo uses it as the program's working directory, so output files land here.
    /// </summary>
    private readonly string workDir = Directory.CreateTempSubdirectory("fitvideo-test-").FullName;

    public void Dispose()
    {
        // Recursive delete removes the generated inputs together with the program's outputs.
        Directory.Delete(workDir, true);
    }

    [Fact]
    public void FitsOneFileWithItsAudio()
    {
        MakeVideo("landscape.mp4", 320, 240, 3);
        // As a phone stores a portrait video: landscape frames with a rotation for the player.
        RunTool("ffmpeg", "-nostdin", "-v", "error", "-i", Path.Combine(workDir, "landscape.mp4"),
            "-c", "copy", "-metadata:s:v", "rotate=90", Path.Combine(workDir, "clip.mp4"));

        var (exitCode, output) = RunFitVideo(["clip.mp4"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("All files completed successfully.", output);
        var result = Path.Combine(workDir, "clip_10MB.mp4");
        // The upper bound is 10 × 1024 × 1024 = 10,485,760 bytes, matching the _10MB suffix that
        // appears when no target size is given.
        Assert.InRange(new FileInfo(result).Length, 1, 10 * 1024 * 1024);
        Assert.Equal("aac", Probe(result, "a", "codec_name"));
        // Probe joins the fields with x, so this string requires 320x240 frames with a rotation
        // entry of 90, meaning the rotation reached the output rather than being applied to the
        // pixels.
        Assert.Equal("320x240x90", Probe(result, "v", "width,height:stream_side_data=rotation"));
    }

    [Fact]
    public void StepsDownTheResolutionLadderToFitTheTargetSize()
    {
        MakeVideo("wide.mp4", 1280, 720, 8);

        // The second argument, 1, is the target size in MB, which gives the wide_1MB output name.
        var (exitCode, output) = RunFitVideo(["wide.mp4", "1"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("Skipping 1280x720", output);
        Assert.Contains("Skipping 960x540", output);
        var result = Path.Combine(workDir, "wide_1MB.mp4");
        Assert.Equal("852x480", Probe(result, "v", "width,height"));
        Assert.InRange(new FileInfo(result).Length, 1, 1024 * 1024);
    }

    [Fact]
    public void CompletesTheOtherFilesWhenOneIsMissing()
    {
        MakeVideo("a.mp4", 160, 90, 2);
        MakeVideo("b.mp4", 160, 90, 2);

        var (exitCode, output) = RunFitVideo(["a.mp4", "missing.mp4", "b.mp4"]);

        Assert.Equal(1, exitCode);
        Assert.Contains("Finished with errors:", output);
        Assert.Contains("- missing.mp4: Input file not found.", output);
        Assert.True(File.Exists(Path.Combine(workDir, "a_10MB.mp4")));
        Assert.True(File.Exists(Path.Combine(workDir, "b_10MB.mp4")));
    }

    [Fact]
    public void DropsTheAudioWithOptionA()
    {
        // At 1 MB, 40 s leaves the lowest resolution a budget just below its floor; it is tried anyway, as with audio.
        MakeVideo("clip.mp4", 426, 240, 40);

        var (exitCode, output) = RunFitVideo(["-a", "clip.mp4", "1"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("Trying 426x240 anyway", output);
        // With no audio stream, ffprobe prints nothing, and the trimmed result is empty.
        Assert.Equal("", Probe(Path.Combine(workDir, "clip_1MB.mp4"), "a", "codec_name"));
    }

    [Theory]
    [InlineData(new string[0], "482x272")]
    [InlineData(new[] { "-c" }, "640x272")]
    [InlineData(new[] { "-r", "4:3" }, "362x272")]
    public void CropsToTheRatioTheOptionsAskFor(string[] options, string expectedSize)
    {
        MakeVideo("scope.mp4", 640, 272, 2);

        // The source is 640x272. For 4:3, 272 × 4 / 3 ≈ 362.7 gives 362x272, with the height kept;
        // -c leaves the frame uncropped.
        var (exitCode, _) = RunFitVideo([.. options, "scope.mp4"]);

        Assert.Equal(0, exitCode);
        Assert.Equal(expectedSize, Probe(Path.Combine(workDir, "scope_10MB.mp4"), "v", "width,height"));
    }

    [Theory]
    [InlineData(new string[0], "Drag one or more video files")]
    [InlineData(new[] { "clip.mp4", "-r" }, "Option -r requires a crop ratio like 4:3.")]
    [InlineData(new[] { "-r", "4x3", "clip.mp4" }, "Crop ratio must be in W:H format")]
    [InlineData(new[] { "-c", "-r", "4:3", "clip.mp4" }, "Options -c and -r cannot be used together.")]
    [InlineData(new[] { "clip.mp4", "0" }, "Target size must be a positive integer number of MB.")]
    public void RejectsBadArgumentsWithTheirOwnMessage(string[] args, string expectedMessage)
    {
        var (exitCode, output) = RunFitVideo(args);

        Assert.Equal(1, exitCode);
        Assert.Contains(expectedMessage, output);
        Assert.Contains("Press any key to close", output);
    }

    [Fact]
    public void FailsWhenFfmpegIsNotFound()
    {
        // PATH points only at workDir, which holds no tools here, so looking up ffmpeg fails. The
        // program and script are still found because both are given as absolute paths.
        var (exitCode, output) = RunFitVideo(["clip.mp4"], pathVariable: workDir);

        Assert.Equal(1, exitCode);
        Assert.Contains("Could not find ffmpeg and ffprobe", output);
    }

    private (int ExitCode, string Output) RunFitVideo(string[] args, string? pathVariable = null)
    {
        var program = Path.Combine(AppContext.BaseDirectory, "FitVideo");
        // Single quotes stop the shell that script -c starts from splitting or expanding the
        // arguments.
        var command = string.Join(' ', args.Prepend(program).Select(arg => $"'{arg}'"));
        // -q suppresses script's own banner, -e passes through the child's exit code, and
        // /dev/null discards the typescript file.
        var psi = new ProcessStartInfo("/usr/bin/script", ["-qec", command, "/dev/null"])
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        if (pathVariable is not null)
        {
            psi.Environment["PATH"] = pathVariable;
        }

        using var process = Process.Start(psi)!;
        var output = new StringBuilder();
        var buffer = new char[4096];
        var keySent = false;
        int read;
        // Reading continues until end of stream, which comes when script exits.
        while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Append(buffer, 0, read);
            // The whole output so far is searched, so a prompt split across two reads is still
            // found; keySent limits the reply to one key.
            if (!keySent && output.ToString().Contains("Press any key to close"))
            {
                // A key sent before this prompt would be read by ffmpeg, which reads keys while it encodes.
                process.StandardInput.Write('x');
                process.StandardInput.Flush();
                keySent = true;
            }
        }

        // Waiting after end of stream makes ExitCode available.
        process.WaitForExit();
        return (process.ExitCode, output.ToString());
    }

    private void MakeVideo(string name, int width, int height, int seconds)
    {
        // Generates testsrc2 video at 10 fps with a sine tone, encoded as H.264 and AAC. -nostdin
        // keeps ffmpeg from reading the terminal.
        RunTool("ffmpeg", "-nostdin", "-v", "error",
            "-f", "lavfi", "-i", $"testsrc2=size={width}x{height}:rate=10:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=duration={seconds}",
            "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", Path.Combine(workDir, name));
    }

    private static string Probe(string file, string stream, string entries)
    {
        // p=0 drops the section name and s=x joins the fields, so width,height prints as WxH.
        return RunTool("ffprobe", "-v", "error", "-select_streams", stream, "-show_entries", $"stream={entries}", "-of", "csv=p=0:s=x", file).Trim();
    }

    private static string RunTool(string fileName, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true })!;
        // Reading all output before waiting keeps a full pipe from blocking the child.
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return stdout;
    }
}
