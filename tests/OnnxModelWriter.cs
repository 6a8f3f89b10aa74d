namespace Oblera.Tests;

/// <summary>
/// Writes a YOLOv5-shaped ONNX model: input images [1, 3, 640, 640], output [1, rows, 5 + labels]
/// computed from the given rows, and the label names as YOLOv5 exports write them.
/// </summary>
public static class OnnxModelWriter
{
    public static void Write(string path, string[] labels, float[][] rows)
    {
        var raw = rows.SelectMany(row => row).SelectMany(BitConverter.GetBytes).ToArray();
        var tensor = Concat(Varint(1, 1), Varint(1, rows.Length), Varint(1, 5 + labels.Length), Varint(2, 1), Bytes(9, raw));
        // output0 = rows + 0 * max(images): computed from the input, so the output is the run's own.
        var nodes = new[]
        {
            Concat(Text(2, "rows"), Text(4, "Constant"), Bytes(5, Concat(Text(1, "value"), Bytes(5, tensor), Varint(20, 4)))),
            Concat(Text(2, "zero"), Text(4, "Constant"), Bytes(5, Concat(Text(1, "value"), Bytes(5, Concat(Varint(2, 1), Bytes(9, new byte[4]))), Varint(20, 4)))),
            Concat(Text(1, "images"), Text(2, "peak"), Text(4, "ReduceMax"), Bytes(5, Concat(Text(1, "axes"), Varint(8, 1), Varint(8, 2), Varint(8, 3), Varint(20, 7))), Bytes(5, Concat(Text(1, "keepdims"), Varint(3, 0), Varint(20, 2)))),
            Concat(Text(1, "peak"), Text(1, "zero"), Text(2, "nothing"), Text(4, "Mul")),
            Concat(Text(1, "rows"), Text(1, "nothing"), Text(2, "output0"), Text(4, "Add")),
        };
        var graph = Concat(Concat(nodes.Select(node => Bytes(1, node)).ToArray()), Text(2, "yolo"), Bytes(11, ValueInfo("images", 1, 3, 640, 640)), Bytes(12, ValueInfo("output0", 1, rows.Length, 5 + labels.Length)));
        var names = "{" + string.Join(", ", labels.Select((name, i) => $"{i}: '{name}'")) + "}";
        File.WriteAllBytes(path, Concat(Varint(1, 8), Bytes(8, Concat(Text(1, ""), Varint(2, 13))), Bytes(7, graph), Bytes(14, Concat(Text(1, "names"), Text(2, names)))));
    }

    private static byte[] ValueInfo(string name, params int[] dims)
    {
        var shape = Concat(dims.Select(dim => Bytes(1, Varint(1, dim))).ToArray());
        return Concat(Text(1, name), Bytes(2, Bytes(1, Concat(Varint(1, 1), Bytes(2, shape)))));
    }

    private static byte[] Varint(int field, long value) => Concat(Raw((ulong)(field << 3)), Raw((ulong)value));
    private static byte[] Bytes(int field, byte[] data) => Concat(Raw((ulong)(field << 3 | 2)), Raw((ulong)data.Length), data);
    private static byte[] Text(int field, string text) => Bytes(field, System.Text.Encoding.UTF8.GetBytes(text));
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Add((byte)(value & 0x7F | (value > 0x7F ? 0x80u : 0)));
            value >>= 7;
        } while (value != 0);
        return bytes.ToArray();
    }
}
