using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CreatiVoz.Tests {
    // The stand-in model set from stubs/TinyModel, written once into a temporary folder.
    public class ModelFolder : IDisposable {
        /// <summary>
        /// The GUID is formatted without hyphens, so each fixture gets its own folder name;
        /// TinyModel creates the folder itself.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "creativoz-" + Guid.NewGuid().ToString("N"));

        public ModelFolder() {
            // If TinyModel exits with anything but 0, or runs longer than 30 s, the fixture fails
            // and so does every test in the class.
            using (var writer = Backend.Start("TinyModel", Dir)) {
                Assert.Equal(0, writer.Exit());
            }
        }

        // "{m}" in an argument stands for the model folder.
        public string[] Args(string extra = "") {
            // The extra flags come after the four model paths, and empty pieces are dropped, so an
            // empty extra gives exactly four arguments.
            return ("--encoder={m}/encoder.onnx --decoder={m}/decoder.onnx --joiner={m}/joiner.onnx --tokens={m}/tokens.txt " + extra)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Replace("{m}", Dir)).ToArray();
        }

        public void Dispose() {
            Directory.Delete(Dir, true);
        }
    }

    // One started program, talked to the way its client does: arguments in, clips on stdin, lines out.
    public sealed class Backend : IDisposable {
        private readonly Process process;

        private Backend(Process process) {
            this.process = process;
        }

        public static Backend Start(string program, params string[] args) {
            // The UTF-8 encoding without a byte order mark lets the Portuguese error lines, with
            // their accents, compare as plain strings.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program + (OperatingSystem.IsWindows() ? ".exe" : ""))) {
                RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false),
            };
            foreach (string arg in args) {
                info.ArgumentList.Add(arg);
            }
            return new Backend(Process.Start(info));
        }

        public string ReadLine() {
            return process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// The count is written apart from the samples, so a test can declare more samples than it
        /// sends, or send none at all; Flush makes the bytes reach the child before the caller
        /// blocks on ReadLine.
        /// </summary>
        public void Write(int count, float[] samples) {
            var stream = process.StandardInput.BaseStream;
            stream.Write(BitConverter.GetBytes(count));
            var bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            stream.Write(bytes);
            stream.Flush();
        }

        /// <summary>
        /// Each clip must get exactly one JSON line back.
        /// </summary>
        public JsonElement Send(float[] samples) {
            Write(samples.Length, samples);
            return JsonDocument.Parse(ReadLine()).RootElement;
        }

        /// <summary>
        /// Closing stdin first gives a child that is still waiting for samples an end of stream, so
        /// it can exit before the 30 s wait runs out.
        /// </summary>
        public int Exit(bool closeInput = false) {
            if (closeInput) {
                process.StandardInput.Close();
            }
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode;
        }

        /// <summary>
        /// Killing a child that is still running keeps a failed assertion from leaving a process
        /// blocked on stdin.
        /// </summary>
        public void Dispose() {
            if (!process.HasExited) {
                process.Kill();
            }
            process.Dispose();
        }
    }

    public class BackendTests : IClassFixture<ModelFolder> {
        private readonly ModelFolder model;

        public BackendTests(ModelFolder model) {
            this.model = model;
        }

        // 0.5 s of a 300 Hz tone, 0.5 s of silence, 0.5 s of a 3000 Hz tone.
        private static float[] Tones() {
            // Each tone is 8000 samples, which is 0.5 s at 16 kHz. The 300 Hz tone lies under the
            // cleaners' 1 kHz cutoff and the 3000 Hz tone lies above it. The silence between them
            // lets blank come out between the two letters.
            Func<double, float[]> tone = hz => Enumerable.Range(0, 8000).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 16000))).ToArray();
            return tone(300).Concat(new float[8000]).Concat(tone(3000)).ToArray();
        }

        [Theory]
        [InlineData(false, "", "ERROR falta --encoder")]
        [InlineData(false, "--encoder=none/e.onnx --decoder=none/d.onnx --joiner=none/j.onnx --tokens=none/t.txt",
            "ERROR não consegui criar o reconhecedor (confira os caminhos do modelo)")]
        [InlineData(true, "--denoiser-dpdfnet={m}/missing.onnx", "ERROR não consegui criar o limpador de voz")]
        [InlineData(true, "--threads=many", "ERROR ")]
        public void StartupErrorIsOneLineAndExitCodeOne(bool withModel, string args, string expected) {
            var argv = withModel ? model.Args(args) : args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            using (var backend = Backend.Start("CreatiVoz", argv)) {
                // The check uses StartsWith because the text after "ERROR " for --threads=many is
                // not fixed; the null read that follows shows the program printed only that one
                // line.
                Assert.StartsWith(expected, backend.ReadLine());
                Assert.Null(backend.ReadLine());
                Assert.Equal(1, backend.Exit());
            }
        }

        [Fact]
        public void TranscribesEachClipUntilACountOfZero() {
            using (var backend = Backend.Start("CreatiVoz", model.Args())) {
                Assert.Equal("READY", backend.ReadLine());
                var reply = backend.Send(Tones());
                Assert.Equal("a b", reply.GetProperty("text").GetString());
                Assert.True(reply.GetProperty("ms").GetInt64() >= 0);
                Assert.Equal(0, reply.GetProperty("denoise_ms").GetInt64());
                // One second of zeros gives blank on every frame, so the text comes out empty.
                reply = backend.Send(new float[16000]);
                Assert.Equal("", reply.GetProperty("text").GetString());
                Assert.Equal(0, reply.GetProperty("denoise_ms").GetInt64());
                backend.Write(0, new float[0]);
                Assert.Null(backend.ReadLine());
                Assert.Equal(0, backend.Exit());
            }
        }

        // The cleaners mute everything under 1 kHz, so only the high tone is left.
        [Theory]
        [InlineData("--denoiser-gtcrn={m}/gtcrn.onnx")]
        [InlineData("--denoiser-dpdfnet={m}/dpdfnet.onnx")]
        [InlineData("--denoiser-gtcrn={m}/gtcrn.onnx --denoiser-dpdfnet={m}/missing.onnx")]
        public void CleansTheClipBeforeRecognition(string args) {
            // In the last case gtcrn is given, and the program still reaches READY even though the
            // dpdfnet path is missing.
            using (var backend = Backend.Start("CreatiVoz", model.Args(args))) {
                Assert.Equal("READY", backend.ReadLine());
                var reply = backend.Send(Tones());
                Assert.Equal("b", reply.GetProperty("text").GetString());
                Assert.True(reply.GetProperty("denoise_ms").GetInt64() >= 0);
            }
        }

        [Fact]
        public void HotwordBringsOutItsTokenAndTheVocabularyIsWritten() {
            // The hotword file goes under the fixture folder, so it is removed with the rest of
            // the folder; the "new" folder does not exist yet, so the program must create it for
            // the vocabulary file.
            string dir = Path.Combine(model.Dir, "hotwords");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hotwords.txt"), "c\n");
            string vocab = Path.Combine(dir, "new", "vocab.txt");
            using (var backend = Backend.Start("CreatiVoz", model.Args("--hotwords=" + dir + "/hotwords.txt --bpe-vocab=" + vocab))) {
                Assert.Equal("READY", backend.ReadLine());
                // In silence "c" scores 0.5 under blank, so it appears only when the hotword boost
                // lifts it.
                Assert.Contains("c", backend.Send(new float[16000]).GetProperty("text").GetString());
            }
            // Each line holds a token, a tab and its negated id, so id 0 is written as "-0".
            Assert.Equal(new[] { "<unk>\t-0", "▁a\t-1", "▁b\t-2", "▁c\t-3", "<blk>\t-4" }, File.ReadAllLines(vocab));
        }

        [Theory]
        [InlineData(480001, 0, false)]
        [InlineData(16000, 100, true)]
        public void OversizedOrCutClipEndsTheRunWithoutReply(int count, int sent, bool closeInput) {
            using (var backend = Backend.Start("CreatiVoz", model.Args())) {
                Assert.Equal("READY", backend.ReadLine());
                backend.Write(count, new float[sent]);
                Assert.Equal(0, backend.Exit(closeInput));
                Assert.Null(backend.ReadLine());
            }
        }
    }
}
