// Stand-in for a real downloaded speech model. No speech model can be fetched on these machines, so
// this writes a tiny working set into the folder named on the command line: a NeMo-style offline
// transducer (encoder.onnx, decoder.onnx, joiner.onnx, tokens.txt) and the two voice cleaners
// (gtcrn.onnx, dpdfnet.onnx), all loaded and run by the real sherpa-onnx library.
//
// The recognizer works from the audio: the joiner weighs the 80 log-mel bins, so a low tone (energy in
// the lower 40 bins) gives "a", a high tone gives "b" and silence gives blank. "c" scores a little
// under blank and comes out only when a hotword boosts it. The decoder hands on a one-hot of the last
// token, which the joiner uses to push that token far down and blank up, so a held tone gives its
// letter once.
// Both cleaners multiply the spectrum by a mask that mutes every bin under 1 kHz.
using System;
using System.IO;
using System.Linq;
using Onnx;

namespace TinyModel {
    static class Program {
        private const int Bins = 80;
        private const int Tokens = 5; // <unk> ▁a ▁b ▁c <blk>
        private const int FreqBins = 257; // n_fft 512 at 16 kHz: 31.25 Hz a bin

        static int Main(string[] argv) {
            if (argv.Length != 1) {
                Console.Error.WriteLine("usage: TinyModel <folder>");
                return 1;
            }
            string dir = argv[0];
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "tokens.txt"), "<unk> 0\n▁a 1\n▁b 2\n▁c 3\n<blk> 4\n");

            Model(Graph(new[] { Node("Identity", "audio_signal", "outputs"), Node("Identity", "length", "encoded_lengths") },
                    new[] { Value("audio_signal", Float, "N", Bins, "T"), Value("length", Int64, "N") },
                    new[] { Value("outputs", Float, "N", Bins, "T"), Value("encoded_lengths", Int64, "N") }),
                "vocab_size", "4", "subsampling_factor", "1", "normalize_type", "NA",
                "pred_rnn_layers", "1", "pred_hidden", "1", "url", "stubs/TinyModel")
                .WriteToFile(Path.Combine(dir, "encoder.onnx"));

            var oneHot = new float[Tokens * Tokens];
            for (int i = 0; i < Tokens; i++) {
                oneHot[i * Tokens + i] = 1;
            }
            Model(Graph(new[] {
                    Node("Gather", "one_hot", "targets", "decoder_output"), Node("Identity", "target_length", "output_length"),
                    Node("Identity", "state_1", "state_1_out"), Node("Identity", "state_2", "state_2_out") },
                    new[] { Value("targets", Int32, "N", 1), Value("target_length", Int32, "N"),
                        Value("state_1", Float, 1, "N", 1), Value("state_2", Float, 1, "N", 1) },
                    new[] { Value("decoder_output", Float, "N", 1, Tokens), Value("output_length", Int32, "N"),
                        Value("state_1_out", Float, 1, "N", 1), Value("state_2_out", Float, 1, "N", 1) },
                    Tensor("one_hot", oneHot, Tokens, Tokens)))
                .WriteToFile(Path.Combine(dir, "decoder.onnx"));

            // logits = frame · weights + bias + one_hot(last) · after: once a letter is out, its own logit drops
            // far down and blank rises above an unboosted "c", until another tone outweighs it.
            var after = new float[Tokens * Tokens];
            for (int last = 0; last < Tokens - 1; last++) {
                after[last * Tokens + last] = -1000f;
                after[last * Tokens + Tokens - 1] = 5f;
            }
            var weights = new float[Bins * Tokens];
            for (int bin = 0; bin < Bins; bin++) {
                float side = bin < Bins / 2 ? 1f : -1f;
                weights[bin * Tokens + 1] = 0.25f * side;
                weights[bin * Tokens + 2] = -0.25f * side;
            }
            Model(Graph(new[] {
                    Node("Flatten", "encoder_output", "frame"), Node("MatMul", "frame", "weights", "scores"),
                    Node("Add", "scores", "bias", "biased"), Node("MatMul", "decoder_output", "after", "pushed"),
                    Node("Add", "biased", "pushed", "logits") },
                    new[] { Value("encoder_output", Float, 1, Bins, 1), Value("decoder_output", Float, "N", 1, Tokens) },
                    new[] { Value("logits", Float, "N", 1, Tokens) },
                    Tensor("weights", weights, Bins, Tokens), Tensor("bias", new[] { -20f, -20f, -20f, -0.5f, 0f }, Tokens),
                    Tensor("after", after, Tokens, Tokens)))
                .WriteToFile(Path.Combine(dir, "joiner.onnx"));

            string[] stft = { "sample_rate", "16000", "n_fft", "512", "hop_length", "256", "window_length", "512",
                "window_type", "hann_sqrt" };
            Model(Graph(new[] {
                    Node("Mul", "mix", "mask", "enh"), Node("Identity", "conv_cache", "conv_cache_out"),
                    Node("Identity", "tra_cache", "tra_cache_out"), Node("Identity", "inter_cache", "inter_cache_out") },
                    new[] { Value("mix", Float, 1, FreqBins, 1, 2), Value("conv_cache", Float, 1), Value("tra_cache", Float, 1),
                        Value("inter_cache", Float, 1) },
                    new[] { Value("enh", Float, 1, FreqBins, 1, 2), Value("conv_cache_out", Float, 1),
                        Value("tra_cache_out", Float, 1), Value("inter_cache_out", Float, 1) },
                    Tensor("mask", Mask(), 1, FreqBins, 1, 1)),
                stft.Concat(new[] { "model_type", "gtcrn", "version", "1", "conv_cache_shape", "1", "tra_cache_shape", "1",
                    "inter_cache_shape", "1" }).ToArray())
                .WriteToFile(Path.Combine(dir, "gtcrn.onnx"));

            Model(Graph(new[] { Node("Mul", "spec", "mask", "spec_e"), Node("Identity", "state", "state_out") },
                    new[] { Value("spec", Float, 1, 1, FreqBins, 2), Value("state", Float, 2) },
                    new[] { Value("spec_e", Float, 1, 1, FreqBins, 2), Value("state_out", Float, 2) },
                    Tensor("mask", Mask(), 1, 1, FreqBins, 1)),
                stft.Concat(new[] { "model_type", "dpdfnet", "profile", "stubs/TinyModel", "pad_mode", "reflect",
                    "freq_bins", "257", "erb_bins", "1", "spec_bins", "1", "state_size", "2", "erb_norm_state_size", "1",
                    "spec_norm_state_size", "1", "erb_norm_init", "0", "spec_norm_init", "0" }).ToArray())
                .WriteToFile(Path.Combine(dir, "dpdfnet.onnx"));
            return 0;
        }

        private const int Float = (int)TensorProto.Types.DataType.Float;
        private const int Int32 = (int)TensorProto.Types.DataType.Int32;
        private const int Int64 = (int)TensorProto.Types.DataType.Int64;

        private static float[] Mask() {
            return Enumerable.Range(0, FreqBins).Select(bin => bin * 31.25f < 1000f ? 0f : 1f).ToArray();
        }

        // Node(op, inputs..., output).
        private static NodeProto Node(string op, params string[] names) {
            var node = new NodeProto { OpType = op };
            node.Input.AddRange(names.Take(names.Length - 1));
            node.Output.Add(names[names.Length - 1]);
            return node;
        }

        // Each dimension is a number or a symbolic name.
        private static ValueInfoProto Value(string name, int type, params object[] dims) {
            var shape = new TensorShapeProto();
            foreach (object dim in dims) {
                shape.Dim.Add(dim is string param
                    ? new TensorShapeProto.Types.Dimension { DimParam = param }
                    : new TensorShapeProto.Types.Dimension { DimValue = (int)dim });
            }
            var tensor = new TypeProto.Types.Tensor { ElemType = type, Shape = shape };
            return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
        }

        private static TensorProto Tensor(string name, float[] values, params long[] dims) {
            var tensor = new TensorProto { Name = name, DataType = Float };
            tensor.Dims.AddRange(dims);
            tensor.FloatData.AddRange(values);
            return tensor;
        }

        private static GraphProto Graph(NodeProto[] nodes, ValueInfoProto[] inputs, ValueInfoProto[] outputs,
                params TensorProto[] initializers) {
            var graph = new GraphProto { Name = "stand_in" };
            graph.Node.AddRange(nodes);
            graph.Input.AddRange(inputs);
            graph.Output.AddRange(outputs);
            graph.Initializer.AddRange(initializers);
            return graph;
        }

        // meta holds key, value, key, value...
        private static ModelProto Model(GraphProto graph, params string[] meta) {
            var model = new ModelProto { IrVersion = 8, Graph = graph, ProducerName = "TinyModel" };
            model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
            for (int i = 0; i < meta.Length; i += 2) {
                model.MetadataProps.Add(new StringStringEntryProto { Key = meta[i], Value = meta[i + 1] });
            }
            return model;
        }
    }
}
