/*
 * Runs a long-lived speech-to-text process that loads a sherpa-onnx offline recognizer, and
 * optionally a speech denoiser, from command-line options, then serves transcription requests over
 * standard input and output. Main parses the --key=value options, fills the native config structs
 * (whose strings Str allocates for the life of the process), creates the native handles, runs one
 * silent warm-up decode and prints READY. Each request is read in full, passed through Recognize
 * (denoise, then a fresh offline stream per request) and answered with one JSON line. A setup
 * failure is reported as one ERROR line with exit code 1, while a bad length header or the end of
 * input ends the loop with exit code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CreatiVoz {
    // Backend persistente do CreatiVoz. Carrega o modelo do sherpa-onnx UMA vez,
    // avisa READY, e depois atende pedidos pelo stdin/stdout: cada pedido é o
    // tamanho do áudio (int32 LE) seguido pelas amostras float32 a 16 kHz; cada
    // resposta é uma linha JSON com o texto e o tempo de reconhecimento.
    static class Program {
        /// <summary>
        /// Every native call gets this rate, and denoised audio at any other rate is discarded in
        /// Recognize.
        /// </summary>
        private const int SampleRate = 16000;
        /// <summary>
        /// 30 s times 16000 samples per second; it also caps the request buffer at 480000 * 4 =
        /// 1,920,000 bytes, so n * 4 cannot overflow.
        /// </summary>
        private const int MaxSamples = 480000; // 30 s

        /// <summary>
        /// Items are only ever added here, so every buffer made by Str stays allocated and
        /// referenced until the process exits.
        /// </summary>
        private static readonly List<IntPtr> Strings = new List<IntPtr>();

        /// <summary>
        /// Reply protocol on stdout, in order: at most one ERROR line (exit 1), or READY followed
        /// by one JSON line per request.
        /// </summary>
        static int Main(string[] argv) {
            // nenhuma dependência nativa pode poluir o fluxo do READY/JSON
            try {
                // Index 2 of the C runtime stream table is stderr, so it is reopened onto the
                // Windows null device; failures, such as the C runtime library being absent, are
                // swallowed.
                Crt.freopen("NUL", "w", Crt.__acrt_iob_func(2));
                Console.SetError(TextWriter.Null);
            } catch (Exception) {
            }

            var stdin = Console.OpenStandardInput();
            // No byte order mark, so the first bytes the reader sees are exactly READY or ERROR;
            // AutoFlush sends each line at once, which the request/reply loop depends on.
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            stdout.AutoFlush = true;
            try {
                // Lowering scheduling priority is best effort; a denied change is ignored.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            } catch (Exception) {
            }

            // Options are read before any native object is created, so a missing required option
            // surfaces as an exception inside the try below.
            var args = ParseArgs(argv);

            IntPtr recognizer;
            IntPtr denoiser = IntPtr.Zero;
            try {
                // Arg throws on missing required options, int.Parse and float.Parse throw on
                // malformed numbers, and CreateDenoiser throws when the native call fails; all of
                // these become the ERROR line.
                recognizer = CreateRecognizer(args);
                denoiser = CreateDenoiser(args);
            } catch (Exception e) {
                // Newlines are flattened so the error stays on one line for a line-based reader.
                stdout.WriteLine("ERROR " + e.Message.Replace('\n', ' '));
                return 1;
            }
            // The recognizer call returns a null handle instead of throwing when the model paths
            // are bad, so it is checked separately; the denoiser has already been created at this
            // point.
            if (recognizer == IntPtr.Zero) {
                stdout.WriteLine("ERROR não consegui criar o reconhecedor (confira os caminhos do modelo)");
                return 1;
            }

            // aquece o backend antes de qualquer ditado
            Recognize(recognizer, denoiser, new float[8000]);

            // Sent only after the warm-up decode of 8000 zero samples (0.5 s at 16 kHz), so the
            // first real request does not pay the start-up cost.
            stdout.WriteLine("READY");

            var header = new byte[4];
            // A header that cannot be read in full (end of input) ends the loop normally.
            while (ReadExactly(stdin, header, 4)) {
                int n = BitConverter.ToInt32(header, 0);
                // Zero, negative or above 30 s stops serving instead of skipping the request,
                // because the rest of the stream can no longer be framed.
                if (n <= 0 || n > MaxSamples) {
                    break;
                }
                // Four bytes per float32 sample, e.g. n = 16000 (1 s) reads 64000 bytes.
                var raw = new byte[n * 4];
                if (!ReadExactly(stdin, raw, raw.Length)) {
                    break;
                }
                var samples = new float[n];
                // Reinterprets the bytes as floats in machine byte order, the same order
                // BitConverter used for the header.
                Buffer.BlockCopy(raw, 0, samples, 0, raw.Length);

                // Started before Recognize, so "ms" covers denoising plus decoding, e.g. ms 120
                // with denoise_ms 30 leaves about 90 ms of decoding.
                var clock = Stopwatch.StartNew();
                long denoiseMs;
                string text = Recognize(recognizer, denoiser, samples, out denoiseMs);
                stdout.WriteLine("{\"text\": \"" + Escape(text) + "\", \"ms\": " + clock.ElapsedMilliseconds
                    + ", \"denoise_ms\": " + denoiseMs + "}");
            }

            // Only the recognizer handle is released at exit; reaching here means the loop ended
            // through end of input or a bad header.
            Native.SherpaOnnxDestroyOfflineRecognizer(recognizer);
            return 0;
        }

        // Limpa o áudio e transcreve.
        private static string Recognize(IntPtr recognizer, IntPtr denoiser, float[] samples) {
            // Used for the warm-up, where the denoise time is not reported.
            long ignored;
            return Recognize(recognizer, denoiser, samples, out ignored);
        }

        /// <summary>
        /// Returns an empty string when the native result is null; denoiseMs stays 0 when no
        /// denoiser is loaded or the input is empty.
        /// </summary>
        private static string Recognize(IntPtr recognizer, IntPtr denoiser, float[] samples, out long denoiseMs) {
            denoiseMs = 0;
            float[] audio = samples;
            // An empty array skips denoising, but the recognizer still runs on it.
            if (denoiser != IntPtr.Zero && samples.Length > 0) {
                var clock = Stopwatch.StartNew();
                IntPtr outPtr = Native.SherpaOnnxOfflineSpeechDenoiserRun(denoiser, samples, samples.Length, SampleRate);
                if (outPtr != IntPtr.Zero) {
                    var cleaned = (DenoisedAudio)Marshal.PtrToStructure(outPtr, typeof(DenoisedAudio));
                    // Falls back to the raw samples when the denoiser returns another rate or no
                    // samples, so the recognizer always receives 16 kHz audio.
                    if (cleaned.sample_rate == SampleRate && cleaned.n > 0) {
                        audio = new float[cleaned.n];
                        Marshal.Copy(cleaned.samples, audio, 0, cleaned.n);
                    }
                    // Released only after the samples were copied into managed memory, because the
                    // copy reads through the native pointer.
                    Native.SherpaOnnxDestroyDenoisedAudio(outPtr);
                }
                denoiseMs = clock.ElapsedMilliseconds;
            }

            // A new stream per request keeps requests independent; it is destroyed after its
            // result has been read.
            IntPtr stream = Native.SherpaOnnxCreateOfflineStream(recognizer);
            Native.SherpaOnnxAcceptWaveformOffline(stream, SampleRate, audio, audio.Length);
            Native.SherpaOnnxDecodeOfflineStream(recognizer, stream);
            IntPtr result = Native.SherpaOnnxGetOfflineStreamResult(stream);
            string text = "";
            if (result != IntPtr.Zero) {
                // This reads the text, the first pointer-sized field of the result struct, as a
                // NUL-terminated UTF-8 string. The result must not be destroyed before Utf8 has
                // copied it.
                text = Utf8(Marshal.ReadIntPtr(result));
                Native.SherpaOnnxDestroyOfflineRecognizerResult(result);
            }
            Native.SherpaOnnxDestroyOfflineStream(stream);
            return text;
        }

        /// <summary>
        /// Fills a default-initialized config, so every field not set here is zero or a null
        /// pointer, and returns the native handle, which may be null.
        /// </summary>
        private static IntPtr CreateRecognizer(Dictionary<string, string> args) {
            var cfg = new RecognizerConfig();
            cfg.feat_config.sample_rate = SampleRate;
            cfg.feat_config.feature_dim = 80;

            cfg.model_config.transducer.encoder = Str(Arg(args, "encoder", null));
            cfg.model_config.transducer.decoder = Str(Arg(args, "decoder", null));
            cfg.model_config.transducer.joiner = Str(Arg(args, "joiner", null));
            cfg.model_config.tokens = Str(Arg(args, "tokens", null));
            // Parsed with the current culture; a non-numeric value throws and is reported as an
            // ERROR line.
            cfg.model_config.num_threads = int.Parse(Arg(args, "threads", "3"));
            cfg.model_config.provider = Str("cpu");
            cfg.model_config.model_type = Str(Arg(args, "model-type", "nemo_transducer"));

            // HOTWORDS precisam de modified_beam_search e de um vocabulário BPE
            // (tokens + valor).
            cfg.decoding_method = Str("greedy_search");
            // Applies only to beam search and is set to 4 for the hotword branch below; greedy
            // search is the default when no hotwords file is given.
            cfg.max_active_paths = 4;
            string hotwords = Arg(args, "hotwords", "");
            // An empty or absent --hotwords keeps greedy search, and the BPE vocabulary is neither
            // read nor written.
            if (hotwords.Length > 0) {
                string vocab = Arg(args, "bpe-vocab", "");
                // The vocabulary is generated from the tokens file only on first use; an existing
                // file is reused as is, even if stale.
                if (!File.Exists(vocab)) {
                    WriteBpeVocab(Arg(args, "tokens", null), vocab);
                }
                cfg.decoding_method = Str("modified_beam_search");
                cfg.hotwords_file = Str(hotwords);
                // Parsed with the invariant culture so that "1.5" means one and a half whatever
                // the system locale is.
                cfg.hotwords_score = float.Parse(Arg(args, "hotwords-score", "1.5"), CultureInfo.InvariantCulture);
                cfg.model_config.modeling_unit = Str("bpe");
                cfg.model_config.bpe_vocab = Str(vocab);
            }

            // Passed by reference so the native side reads the struct in place; the string
            // pointers in it come from Str and stay valid afterwards.
            return Native.SherpaOnnxCreateOfflineRecognizer(ref cfg);
        }

        // gtcrn ou dpdfnet. Sem caminho, o limpador fica fora e o áudio
        // segue direto para o reconhecedor.
        private static IntPtr CreateDenoiser(Dictionary<string, string> args) {
            // When both options are given, gtcrn wins and the dpdfnet path is ignored.
            string gtcrn = Arg(args, "denoiser-gtcrn", "");
            string dpdfnet = Arg(args, "denoiser-dpdfnet", "");
            if (gtcrn.Length == 0 && dpdfnet.Length == 0) {
                return IntPtr.Zero;
            }
            var cfg = new DenoiserConfig();
            cfg.model.num_threads = int.Parse(Arg(args, "denoise-threads", "1"));
            cfg.model.provider = Str("cpu");
            if (gtcrn.Length > 0) {
                cfg.model.gtcrn.model = Str(gtcrn);
            } else {
                cfg.model.dpdfnet.model = Str(dpdfnet);
            }
            IntPtr ptr = Native.SherpaOnnxCreateOfflineSpeechDenoiser(ref cfg);
            // Unlike the recognizer, a failed denoiser throws, and Main turns that into an ERROR
            // line and exit code 1.
            if (ptr == IntPtr.Zero) {
                throw new Exception("não consegui criar o limpador de voz");
            }
            return ptr;
        }

        // A tabela de tokens do modelo não tem a coluna de valor no formato
        // que o carregador de hotwords exige (`token<TAB>value`).
        private static void WriteBpeVocab(string tokens, string vocab) {
            // Splits each tokens line at its last space, e.g. "abc 5" becomes "abc", a tab, a
            // minus sign and "5"; lines without a space after the first character are dropped.
            var sb = new StringBuilder();
            foreach (string line in File.ReadAllLines(tokens, Encoding.UTF8)) {
                int split = line.LastIndexOf(' ');
                if (split > 0) {
                    sb.Append(line.Substring(0, split)).Append('\t').Append("-").Append(line.Substring(split + 1)).Append('\n');
                }
            }
            // Creates the parent folder of the target path first, so a vocabulary path in a new
            // folder can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(vocab)));
            File.WriteAllText(vocab, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; returns false when the
        /// stream ends before count bytes, and the partial data is discarded.
        /// </summary>
        private static bool ReadExactly(Stream input, byte[] buffer, int count) {
            int offset = 0;
            while (offset < count) {
                int read = input.Read(buffer, offset, count - offset);
                if (read <= 0) {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Only arguments starting with "--" count; "--threads=4" maps threads to "4", a bare
        /// "--flag" maps flag to "1", and a later duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] argv) {
            var dict = new Dictionary<string, string>();
            foreach (string raw in argv) {
                if (!raw.StartsWith("--")) {
                    continue;
                }
                // Splits at the first '=', so "--a=b=c" maps a to "b=c".
                int eq = raw.IndexOf('=');
                if (eq < 0) {
                    dict[raw.Substring(2)] = "1";
                } else {
                    dict[raw.Substring(2, eq - 2)] = raw.Substring(eq + 1);
                }
            }
            return dict;
        }

        /// <summary>
        /// A present key returns its value even when empty; a null fallback marks the option as
        /// required.
        /// </summary>
        private static string Arg(Dictionary<string, string> args, string key, string fallback) {
            string value;
            if (args.TryGetValue(key, out value)) {
                return value;
            }
            // The message names the missing option, e.g. "falta --encoder", and reaches stdout
            // through the ERROR line in Main.
            if (fallback == null) {
                throw new Exception("falta --" + key);
            }
            return fallback;
        }

        // Strings para as structs C ficam fixas na memória pelo resto da vida do
        // processo (o reconhecedor guarda os ponteiros depois da inicialização).
        private static IntPtr Str(string text) {
            // A null string becomes a null pointer, which the native side sees the same as an
            // unset field.
            if (text == null) {
                return IntPtr.Zero;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // One extra byte for the NUL terminator the C side expects after the UTF-8 bytes.
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr, bytes.Length, 0);
            Strings.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// Scans for the terminating zero byte to find the length, then copies and decodes the
        /// bytes as UTF-8; a null pointer gives "".
        /// </summary>
        private static string Utf8(IntPtr ptr) {
            if (ptr == IntPtr.Zero) {
                return "";
            }
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0) {
                length++;
            }
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Escapes quote and backslash so the text is a valid JSON string body; other characters,
        /// including non-ASCII, pass through and are written as UTF-8.
        /// </summary>
        private static string Escape(string text) {
            var sb = new StringBuilder();
            foreach (char c in text) {
                if (c == '"' || c == '\\') {
                    sb.Append('\\').Append(c);
                } else if (c < 0x20) {
                    sb.Append(' ');
                } else {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }

    // ------------------------------------------------------------------------
    // Ligação com a API C (cdecl). As structs seguem o layout da API; os
    // campos que não usamos ficam nulos.
    // ------------------------------------------------------------------------
    internal static class Crt {
        /// <summary>
        /// Returns the C runtime FILE pointer for a standard stream index: 0 stdin, 1 stdout, 2
        /// stderr.
        /// </summary>
        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr __acrt_iob_func(uint index);

        /// <summary>
        /// Path and mode are marshalled as ANSI char* strings for the C runtime.
        /// </summary>
        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr freopen(string path, string mode, IntPtr stream);
    }

    /// <summary>
    /// Each handle returned by a Create or Get call here is paired with its own Destroy call; float
    /// arrays are passed as a pointer to their first element for the duration of the call.
    /// </summary>
    internal static class Native {
        private const string Dll = "sherpa-onnx-c-api.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SherpaOnnxCreateOfflineRecognizer(ref RecognizerConfig config);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int n);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SherpaOnnxGetOfflineStreamResult(IntPtr stream);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxDestroyOfflineRecognizerResult(IntPtr result);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SherpaOnnxCreateOfflineSpeechDenoiser(ref DenoiserConfig config);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SherpaOnnxOfflineSpeechDenoiserRun(IntPtr denoiser, float[] samples, int n, int sampleRate);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SherpaOnnxDestroyDenoisedAudio(IntPtr audio);
    }

    /// <summary>
    /// Copied out of native memory with PtrToStructure; only the samples pointer refers to native
    /// data, valid until the struct is destroyed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DenoisedAudio {
        public IntPtr samples;   // const float*
        public int n;
        public int sample_rate;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct OneModel {
        public IntPtr model;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DpdfNetConfig {
        public IntPtr model;
        /// <summary>
        /// Left at zero, since only the model path is set for dpdfnet.
        /// </summary>
        public float attenuation_limit_db;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DenoiserModelConfig {
        public OneModel gtcrn;
        public int num_threads;
        public int debug;
        public IntPtr provider;
        public DpdfNetConfig dpdfnet;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DenoiserConfig {
        public DenoiserModelConfig model;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct FeatureConfig {
        /// <summary>
        /// Set to 16000 Hz and 80 feature dimensions by CreateRecognizer.
        /// </summary>
        public int sample_rate;
        public int feature_dim;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct TransducerConfig {
        public IntPtr encoder;
        public IntPtr decoder;
        public IntPtr joiner;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct WhisperConfig {
        public IntPtr encoder;
        public IntPtr decoder;
        public IntPtr language;
        public IntPtr task;
        public int tail_paddings;
        public int enable_token_timestamps;
        public int enable_segment_timestamps;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SenseVoiceConfig {
        public IntPtr model;
        public IntPtr language;
        public int use_itn;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct MoonshineConfig {
        public IntPtr preprocessor;
        public IntPtr encoder;
        public IntPtr uncached_decoder;
        public IntPtr cached_decoder;
        public IntPtr merged_decoder;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct EncoderDecoder {
        public IntPtr encoder;
        public IntPtr decoder;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CanaryConfig {
        public IntPtr encoder;
        public IntPtr decoder;
        public IntPtr src_lang;
        public IntPtr tgt_lang;
        public int use_pnc;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct FunAsrNanoConfig {
        public IntPtr encoder_adaptor;
        public IntPtr llm;
        public IntPtr embedding;
        public IntPtr tokenizer;
        public IntPtr system_prompt;
        public IntPtr user_prompt;
        public int max_new_tokens;
        public float temperature;
        public float top_p;
        public int seed;
        public IntPtr language;
        public int itn;
        public IntPtr hotwords;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct Qwen3AsrConfig {
        public IntPtr conv_frontend;
        public IntPtr encoder;
        public IntPtr decoder;
        public IntPtr tokenizer;
        public int max_total_len;
        public int max_new_tokens;
        public float temperature;
        public float top_p;
        public int seed;
        public IntPtr hotwords;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CohereConfig {
        public IntPtr encoder;
        public IntPtr decoder;
        public IntPtr language;
        public int use_punct;
        public int use_itn;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ModelConfig {
        public TransducerConfig transducer;
        public OneModel paraformer;
        public OneModel nemo_ctc;
        public WhisperConfig whisper;
        public OneModel tdnn;
        public IntPtr tokens;
        public int num_threads;
        public int debug;
        public IntPtr provider;
        public IntPtr model_type;
        public IntPtr modeling_unit;
        public IntPtr bpe_vocab;
        public IntPtr telespeech_ctc;
        public SenseVoiceConfig sense_voice;
        public MoonshineConfig moonshine;
        public EncoderDecoder fire_red_asr;
        public OneModel dolphin;
        public OneModel zipformer_ctc;
        public CanaryConfig canary;
        public OneModel wenet_ctc;
        public OneModel omnilingual;
        public OneModel medasr;
        public FunAsrNanoConfig funasr_nano;
        public OneModel fire_red_asr_ctc;
        public Qwen3AsrConfig qwen3_asr;
        public CohereConfig cohere_transcribe;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct LmConfig {
        public IntPtr model;
        public float scale;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct HomophoneConfig {
        public IntPtr dict_dir;
        public IntPtr lexicon;
        public IntPtr rule_fsts;
    }

    /// <summary>
    /// Passed by reference to the native recognizer, so this layout has to line up field for field
    /// with what the C side reads; lm_config, rule paths, blank_penalty and hr stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct RecognizerConfig {
        public FeatureConfig feat_config;
        public ModelConfig model_config;
        public LmConfig lm_config;
        public IntPtr decoding_method;
        public int max_active_paths;
        public IntPtr hotwords_file;
        /// <summary>
        /// Set only when a hotwords file is given, defaulting to 1.5.
        /// </summary>
        public float hotwords_score;
        public IntPtr rule_fsts;
        public IntPtr rule_fars;
        public float blank_penalty;
        public HomophoneConfig hr;
    }
}
