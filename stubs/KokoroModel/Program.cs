// Stand-in for the Kokoro model, whose weights can't be had here: writes a tiny kokoro-v1.0.onnx with Kokoro's inputs
// (tokens int64 [1, n], style float32 [1, 256], speed float32 [1]) and first output (float audio at 24 kHz, 1200
// samples a token), and a voices-v1.0.bin holding the six voices, into the folder it is given. The real model and
// voices file replace them there.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

internal static class Program
{
    private const int Float = 1, Int64 = 7;
    private static readonly string[] Voices = { "af_heart", "af_bella", "af_nicole", "af_sarah", "af_sky", "af_jessica" };

    private static void Main(string[] args)
    {
        Directory.CreateDirectory(args[0]);
        File.WriteAllBytes(Path.Combine(args[0], "kokoro-v1.0.onnx"), Model());
        using (var archive = ZipFile.Open(Path.Combine(args[0], "voices-v1.0.bin"), ZipArchiveMode.Create))
        {
            for (int voice = 0; voice < Voices.Length; voice++)
            {
                using (var writer = new BinaryWriter(archive.CreateEntry(Voices[voice] + ".npy", CompressionLevel.NoCompression).Open()))
                {
                    // .npy 1.0: "\x93NUMPY", the version, the header's length, the header (padded so that the data starts
                    // at a multiple of 64 bytes), then the data.
                    string header = "{'descr': '<f4', 'fortran_order': False, 'shape': (510, 1, 256), }";
                    header = header.PadRight((header.Length + 11 + 63) / 64 * 64 - 11) + "\n";
                    writer.Write((byte)0x93);
                    writer.Write(Encoding.ASCII.GetBytes("NUMPY"));
                    writer.Write(new byte[] { 1, 0 });
                    writer.Write((ushort)header.Length);
                    writer.Write(Encoding.ASCII.GetBytes(header));
                    // Each voice has styles of its own, and so a loudness of its own.
                    var random = new Random(voice);
                    for (int value = 0; value < 510 * 256; value++) writer.Write((float)random.NextDouble() * (0.3f + voice * 0.04f));
                }
            }
        }
    }

    /// <summary>
    /// audio = sin(t · (id · 0.0005 + 0.05) · speed) · mean(|style|): each token's id holds for 1200 samples, and t
    /// counts the samples.
    /// </summary>
    private static byte[] Model()
    {
        var graph = new Message().Text(2, "kokoro-stand-in")
            .Child(1, Node("Cast", new[] { "tokens" }, "ids", new Message().Text(1, "to").Varint(3, Float).Varint(20, 2)))
            .Child(1, Node("Reshape", new[] { "ids", "column" }, "idColumn"))
            .Child(1, Node("Tile", new[] { "idColumn", "repeats" }, "idRows"))
            .Child(1, Node("Reshape", new[] { "idRows", "row" }, "held"))
            .Child(1, Node("Mul", new[] { "held", "zero" }, "zeros"))
            .Child(1, Node("Add", new[] { "zeros", "one" }, "ones"))
            .Child(1, Node("CumSum", new[] { "ones", "axis" }, "t"))
            .Child(1, Node("Mul", new[] { "held", "rise" }, "raised"))
            .Child(1, Node("Add", new[] { "raised", "base" }, "step"))
            .Child(1, Node("Mul", new[] { "t", "step" }, "phase"))
            .Child(1, Node("Mul", new[] { "phase", "speed" }, "spokenPhase"))
            .Child(1, Node("Sin", new[] { "spokenPhase" }, "wave"))
            .Child(1, Node("Abs", new[] { "style" }, "styleSize"))
            .Child(1, Node("ReduceMean", new[] { "styleSize" }, "loudness"))
            .Child(1, Node("Mul", new[] { "wave", "loudness" }, "audio"))
            .Child(5, Tensor("column", 1L, -1L, 1L))
            .Child(5, Tensor("repeats", 1L, 1L, 1200L))
            .Child(5, Tensor("row", 1L, -1L))
            .Child(5, Tensor("axis", Int64, new long[0], BitConverter.GetBytes(1L)))
            .Child(5, Tensor("zero", Float, new long[0], BitConverter.GetBytes(0f)))
            .Child(5, Tensor("one", Float, new long[0], BitConverter.GetBytes(1f)))
            .Child(5, Tensor("rise", Float, new long[0], BitConverter.GetBytes(0.0005f)))
            .Child(5, Tensor("base", Float, new long[0], BitConverter.GetBytes(0.05f)))
            .Child(11, Value("tokens", Int64, 1, "tokens"))
            .Child(11, Value("style", Float, 1, 256))
            .Child(11, Value("speed", Float, 1))
            .Child(12, Value("audio", Float, 1, "samples"));
        // IR version 8, operator set 13.
        return new Message().Varint(1, 8).Text(2, "TestGirlTTS").Child(7, graph).Child(8, new Message().Varint(2, 13)).ToArray();
    }

    private static Message Node(string operation, string[] inputs, string output, params Message[] attributes)
    {
        var node = new Message();
        foreach (string input in inputs) node.Text(1, input);
        node.Text(2, output).Text(3, output).Text(4, operation);
        foreach (var attribute in attributes) node.Child(5, attribute);
        return node;
    }

    private static Message Tensor(string name, params long[] values) =>
        Tensor(name, Int64, new long[] { values.Length }, values.SelectMany(BitConverter.GetBytes).ToArray());

    private static Message Tensor(string name, int type, long[] dimensions, byte[] data)
    {
        var tensor = new Message();
        foreach (long dimension in dimensions) tensor.Varint(1, dimension);
        return tensor.Varint(2, type).Text(8, name).Bytes(9, data);
    }

    /// <summary>
    /// A graph input or output: each dimension is a size, or the name of one that varies.
    /// </summary>
    private static Message Value(string name, int type, params object[] dimensions)
    {
        var shape = new Message();
        foreach (object dimension in dimensions)
            shape.Child(1, dimension is int size ? new Message().Varint(1, size) : new Message().Text(2, (string)dimension));
        return new Message().Text(1, name).Child(2, new Message().Child(1, new Message().Varint(1, type).Child(2, shape)));
    }

    /// <summary>
    /// A protocol buffer message, written field by field.
    /// </summary>
    private sealed class Message
    {
        private readonly MemoryStream bytes = new MemoryStream();

        public Message Varint(int field, long value)
        {
            Key(field, 0);
            Raw((ulong)value);
            return this;
        }

        public Message Bytes(int field, byte[] value)
        {
            Key(field, 2);
            Raw((ulong)value.Length);
            bytes.Write(value);
            return this;
        }

        public Message Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
        public Message Child(int field, Message value) => Bytes(field, value.ToArray());
        public byte[] ToArray() => bytes.ToArray();

        private void Key(int field, int wireType) => Raw((ulong)(field << 3 | wireType));

        private void Raw(ulong value)
        {
            for (; value >= 0x80; value >>= 7) bytes.WriteByte((byte)(value | 0x80));
            bytes.WriteByte((byte)value);
        }
    }
}
