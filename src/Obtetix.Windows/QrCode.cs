/*
 * Encodes text as a 53×53 version-9 QR symbol and renders it to a frozen WPF bitmap. MakeCodewords
 * turns the UTF-8 bytes into a padded byte-mode bit stream, splits it into two blocks, appends
 * Reed–Solomon codewords computed with GfMul, and interleaves them. DrawFunctionPatterns must run
 * first: it places finders, timing, alignment, version bits and reserved format cells in a Matrix
 * and flags them, so DrawCodewords snakes data bits only through unflagged cells under the
 * checkerboard mask. DrawFormatBits then writes the format word for that same mask, and the grid
 * is scaled into a white BGRA pixel buffer with a quiet border.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtetix.Windows;

public static class QrCode
{
    /// <summary>
    /// These constants depend on each other: 17 + 4·9 = 53 modules per side, and 2 blocks × 116 =
    /// 232 data codewords, each block with 30 check codewords. The coordinates hard-coded below
    /// (42, 45, 46, 52) also follow from 53.
    /// </summary>
    private const int Version = 9;
    private const int Size = 53;
    private const int DataCodewords = 232;
    private const int BlockCount = 2;
    private const int BlockDataCodewords = 116;
    private const int EcCodewordsPerBlock = 30;

    /// <summary>
    /// With the defaults the image is (53 + 2·4)·4 = 244 pixels per side. An empty string still
    /// yields a valid symbol filled with padding.
    /// </summary>
    public static BitmapSource EncodeText(string text, int scale = 4, int border = 4)
    {
        var bytes = EncodingUtf8(text);
        if (bytes.Length > MaxPayloadBytes)
        {
            throw new InvalidOperationException("QR payload is too large for the built-in MVP encoder");
        }

        var matrix = new Matrix();
        DrawFunctionPatterns(matrix);
        DrawCodewords(matrix, MakeCodewords(bytes));
        DrawFormatBits(matrix, 0);

        var total = (Size + border * 2) * scale;
        var rowBytes = total * 4;
        var pixels = new byte[total * rowBytes];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 255;
            pixels[i + 1] = 255;
            pixels[i + 2] = 255;
            pixels[i + 3] = 255;
        }

        // Modules is indexed [row, column] because Matrix.Set stores at [y, x], so here x walks
        // rows and y walks columns. The pixel math maps the row to the bitmap's vertical offset
        // and the column to pixelX.
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                if (matrix.Modules[x, y] != 1)
                {
                    continue;
                }

                for (var dy = 0; dy < scale; dy++)
                {
                    for (var dx = 0; dx < scale; dx++)
                    {
                        var pixelX = (y + border) * scale + dx;
                        var offset = ((x + border) * scale + dy) * rowBytes + pixelX * 4;
                        pixels[offset] = 0;
                        pixels[offset + 1] = 0;
                        pixels[offset + 2] = 0;
                        pixels[offset + 3] = 255;
                    }
                }
            }
        }

        // Freeze makes the bitmap immutable, which lets WPF use it from threads other than the one
        // that created it.
        var source = BitmapSource.Create(total, total, 96, 96, PixelFormats.Bgra32, null, pixels, rowBytes);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Capacity is 232·8 = 1856 bits. 4 mode bits + 8 length bits + 230·8 = 1852 bits, which leaves
    /// room for the 4-bit terminator, while 231 bytes would need 1860 bits.
    /// </summary>
    private static int MaxPayloadBytes => 230;

    private static byte[] EncodingUtf8(string text)
    {
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Multiplies two bytes in GF(256) modulo 0x11D, scanning y from its top bit. At each step it
    /// doubles the running result, folds bit 8 back in with 0x11D, and XORs in x when the bit is
    /// set. Example: GfMul(0x80, 2) reaches 0x80, then 0x100 ^ 0x11D = 0x1D.
    /// </summary>
    private static int GfMul(int x, int y)
    {
        var result = 0;
        for (var i = 7; i >= 0; i--)
        {
            result = (result << 1) ^ ((result >> 7) * 0x11D);
            if (((y >> i) & 1) != 0)
            {
                result ^= x;
            }
        }
        return result & 0xFF;
    }

    private static int GfPow2(int exp)
    {
        var result = 1;
        for (var i = 0; i < exp; i++)
        {
            result = GfMul(result, 2);
        }
        return result;
    }

    /// <summary>
    /// Expands the product of (x − 2^i) for every i below degree, storing coefficients highest
    /// power first; GfMul(…, 1) just copies the term. The leading 1 is dropped, leaving degree
    /// entries. Example: degree 2 goes [1] → [1, 1] → [1, 3, 2] → [3, 2].
    /// </summary>
    private static List<int> ReedSolomonGenerator(int degree)
    {
        var result = new List<int> { 1 };
        for (var i = 0; i < degree; i++)
        {
            var next = new int[result.Count + 1];
            var root = GfPow2(i);
            for (var j = 0; j < result.Count; j++)
            {
                next[j] ^= GfMul(result[j], 1);
                next[j + 1] ^= GfMul(result[j], root);
            }
            result = next.ToList();
        }

        result.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Divides the data by the generator with a shift register. Each byte is XORed with the leading
    /// term, the register shifts left (29 is EcCodewordsPerBlock − 1), and the generator scaled by
    /// that factor is XORed in. The 30 values left are the block's check codewords.
    /// </summary>
    private static List<int> ReedSolomonRemainder(IReadOnlyList<int> data)
    {
        var generator = ReedSolomonGenerator(EcCodewordsPerBlock);
        var result = new int[EcCodewordsPerBlock];
        foreach (var item in data)
        {
            var factor = item ^ result[0];
            Array.Copy(result, 1, result, 0, 29);
            result[^1] = 0;
            for (var i = 0; i < EcCodewordsPerBlock; i++)
            {
                result[i] ^= GfMul(generator[i], factor);
            }
        }
        return result.ToList();
    }

    private static bool GetBit(int value, int index) => ((value >> index) & 1) != 0;

    /// <summary>
    /// Draws the 7×7 finder plus its one-module light separator over the 9×9 area from −1 to 7.
    /// Cells that fall outside the symbol, such as column 53 for the finder at 46, are dropped by
    /// Matrix.Set.
    /// </summary>
    private static void DrawFinder(Matrix matrix, int x, int y)
    {
        for (var dy = -1; dy <= 7; dy++)
        {
            for (var dx = -1; dx <= 7; dx++)
            {
                var black = dx >= 0 && dx <= 6 && dy >= 0 && dy <= 6 &&
                    (dx == 0 || dx == 6 || dy == 0 || dy == 6 ||
                     (dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4));
                matrix.Set(x + dx, y + dy, black, true);
            }
        }
    }

    private static void DrawAlignment(Matrix matrix, int cx, int cy)
    {
        for (var dy = -2; dy <= 2; dy++)
        {
            for (var dx = -2; dx <= 2; dx++)
            {
                matrix.Set(cx + dx, cy + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1, true);
            }
        }
    }

    /// <summary>
    /// Reserves the format cells as light function cells so that DrawCodewords skips them. These
    /// are row and column 8 up to index 8, skipping timing index 6, and indices 45–52 near the
    /// other two finders.
    /// </summary>
    private static void ReserveFormat(Matrix matrix)
    {
        for (var i = 0; i <= 8; i++)
        {
            if (i != 6)
            {
                matrix.Set(8, i, false, true);
                matrix.Set(i, 8, false, true);
            }
        }
        for (var i = 0; i < 8; i++)
        {
            matrix.Set(52 - i, 8, false, true);
            matrix.Set(8, 52 - i, false, true);
        }
    }

    private static void DrawFunctionPatterns(Matrix matrix)
    {
        DrawFinder(matrix, 0, 0);
        DrawFinder(matrix, 46, 0);
        DrawFinder(matrix, 0, 46);

        // The timing patterns fill row 6 and column 6 between the finders, dark on even indices.
        for (var i = 8; i < 45; i++)
        {
            matrix.Set(i, 6, i % 2 == 0, true);
            matrix.Set(6, i, i % 2 == 0, true);
        }

        // Of the nine centers built from 6, 26 and 46, the three that overlap a finder are
        // skipped, leaving six.
        var positions = AlignmentPatternPositions();
        for (var y = 0; y < positions.Length; y++)
        {
            for (var x = 0; x < positions.Length; x++)
            {
                var collides = (x == 0 && y == 0) || (x == 0 && y == positions.Length - 1) ||
                    (x == positions.Length - 1 && y == 0);
                if (!collides)
                {
                    DrawAlignment(matrix, positions[x], positions[y]);
                }
            }
        }

        ReserveFormat(matrix);
        DrawVersionBits(matrix);
        matrix.Set(8, 45, true, true);
    }

    private static int[] AlignmentPatternPositions()
    {
        return
        [
            6,
            26,
            46
        ];
    }

    /// <summary>
    /// The format word is the 5 bits 8 | mask, followed by the 10-bit remainder of their division
    /// by 0x537, all XORed with 0x5412. mask must be 0–7.
    /// </summary>
    private static int FormatBits(int mask)
    {
        var data = 8 | mask;
        var rem = data;
        for (var i = 0; i < 10; i++)
        {
            rem = (rem << 1) ^ (((rem >> 9) & 1) * 0x537);
        }
        return ((data << 10) | (rem & 1023)) ^ 0x5412;
    }

    /// <summary>
    /// First copy: bits 0–5 go down column 8, bit 6 goes at row 7 past the timing row, bits 7–8 go
    /// at the corner, and bits 9–14 run along row 8 from column 5 to 0. Second copy: bits 0–7 run
    /// along row 8 from column 52 to 45, and bits 8–14 go down column 8 at rows 46–52.
    /// </summary>
    private static void DrawFormatBits(Matrix matrix, int mask)
    {
        var bits = FormatBits(mask);
        for (var i = 0; i <= 5; i++)
        {
            matrix.Set(8, i, GetBit(bits, i), true);
        }
        matrix.Set(8, 7, GetBit(bits, 6), true);
        matrix.Set(8, 8, GetBit(bits, 7), true);
        matrix.Set(7, 8, GetBit(bits, 8), true);
        for (var i = 9; i < 15; i++)
        {
            matrix.Set(14 - i, 8, GetBit(bits, i), true);
        }
        for (var i = 0; i < 8; i++)
        {
            matrix.Set(52 - i, 8, GetBit(bits, i), true);
        }
        for (var i = 8; i < 15; i++)
        {
            matrix.Set(8, 38 + i, GetBit(bits, i), true);
        }
        matrix.Set(8, 45, true, true);
    }

    private static int VersionBits()
    {
        var rem = Version;
        for (var i = 0; i < 12; i++)
        {
            rem = (rem << 1) ^ (((rem >> 11) & 1) * 0x1F25);
        }
        return (Version << 12) | (rem & 4095);
    }

    /// <summary>
    /// Bit i goes to column 42 + i % 3, row i / 3, and to the transposed cell; for example, bit 4
    /// lands at (43, 1) and (1, 43).
    /// </summary>
    private static void DrawVersionBits(Matrix matrix)
    {
        var bits = VersionBits();
        for (var i = 0; i < 18; i++)
        {
            var bit = GetBit(bits, i);
            var a = 42 + (i % 3);
            var b = i / 3;
            matrix.Set(a, b, bit, true);
            matrix.Set(b, a, bit, true);
        }
    }

    /// <summary>
    /// This must match the mask 0 that EncodeText passes to DrawFormatBits, so change both
    /// together.
    /// </summary>
    private static bool MaskBit(int x, int y) => ((x + y) % 2) == 0;

    private static void DrawCodewords(Matrix matrix, IReadOnlyList<int> codewords)
    {
        var bits = new List<bool>(codewords.Count * 8);
        foreach (var value in codewords)
        {
            for (var i = 7; i >= 0; i--)
            {
                bits.Add(((value >> i) & 1) != 0);
            }
        }

        var bitIndex = 0;
        var up = true;
        for (var right = Size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing pattern, so after it the strips become 5–4, 3–2
            // and 1–0.
            if (right == 6)
            {
                right--;
            }

            for (var row = 0; row < Size; row++)
            {
                var y = up ? Size - 1 - row : row;
                for (var j = 0; j < 2; j++)
                {
                    var x = right - j;
                    if (matrix.Function[y, x])
                    {
                        continue;
                    }

                    // A bit is consumed only for a free cell. Once the bits run out, cells count
                    // as light before masking.
                    var dark = bitIndex < bits.Count && bits[bitIndex++];
                    matrix.Set(x, y, dark ^ MaskBit(x, y), false);
                }
            }
            up = !up;
        }
    }

    /// <summary>
    /// Example: 10 bytes give 12 + 80 = 92 bits, or 96 after the terminator. Then 220 pad bytes,
    /// starting with 0xEC, bring the total to 232.
    /// </summary>
    private static List<int> MakeCodewords(byte[] payload)
    {
        var buffer = new BitBuffer();
        buffer.AppendBits(0b0100, 4);
        buffer.AppendBits(payload.Length, 8);
        foreach (var value in payload)
        {
            buffer.AppendBits(value, 8);
        }

        const int capacityBits = DataCodewords * 8;
        buffer.AppendBits(0, Math.Min(4, capacityBits - buffer.Size));
        while (buffer.Size % 8 != 0)
        {
            buffer.AppendBits(0, 1);
        }

        var padByte = true;
        while (buffer.Size < capacityBits)
        {
            buffer.AppendBits(padByte ? 0xEC : 0x11, 8);
            padByte = !padByte;
        }

        var all = buffer.ToCodewords();
        var dataBlocks = new List<List<int>>(BlockCount);
        var ecBlocks = new List<List<int>>(BlockCount);
        for (var block = 0; block < BlockCount; block++)
        {
            var start = block * BlockDataCodewords;
            var data = all.GetRange(start, BlockDataCodewords);
            dataBlocks.Add(data);
            ecBlocks.Add(ReedSolomonRemainder(data));
        }

        // Interleaves the i-th data codeword of each block in turn, then the check codewords the
        // same way, for 292 codewords in all.
        var result = new List<int>((BlockDataCodewords + EcCodewordsPerBlock) * BlockCount);
        for (var i = 0; i < BlockDataCodewords; i++)
        {
            for (var block = 0; block < BlockCount; block++)
            {
                result.Add(dataBlocks[block][i]);
            }
        }
        for (var i = 0; i < EcCodewordsPerBlock; i++)
        {
            for (var block = 0; block < BlockCount; block++)
            {
                result.Add(ecBlocks[block][i]);
            }
        }
        return result;
    }

    private sealed class BitBuffer
    {
        private readonly List<bool> _bits = [];

        public int Size => _bits.Count;

        public void AppendBits(int value, int count)
        {
            for (var i = count - 1; i >= 0; i--)
            {
                _bits.Add(((value >> i) & 1) != 0);
            }
        }

        /// <summary>
        /// Size must be a multiple of 8, as MakeCodewords ensures, because a partial last byte
        /// would index past the list.
        /// </summary>
        public List<int> ToCodewords()
        {
            var result = new List<int>();
            for (var i = 0; i < _bits.Count; i += 8)
            {
                var value = 0;
                for (var j = 0; j < 8; j++)
                {
                    value = (value << 1) | (_bits[i + j] ? 1 : 0);
                }
                result.Add(value);
            }
            return result;
        }
    }

    private sealed class Matrix
    {
        /// <summary>
        /// Module values are −1 for unset, 0 for light and 1 for dark; EncodeText paints only the 1
        /// cells.
        /// </summary>
        public int[,] Modules { get; } = new int[Size, Size];
        public bool[,] Function { get; } = new bool[Size, Size];

        public Matrix()
        {
            for (var x = 0; x < Size; x++)
            {
                for (var y = 0; y < Size; y++)
                {
                    Modules[x, y] = -1;
                }
            }
        }

        /// <summary>
        /// Takes (column, row) and ignores out-of-range coordinates. A function flag, once set, is
        /// never cleared.
        /// </summary>
        public void Set(int x, int y, bool black, bool isFunction)
        {
            if (x < 0 || y < 0 || x >= Size || y >= Size)
            {
                return;
            }
            Modules[y, x] = black ? 1 : 0;
            if (isFunction)
            {
                Function[y, x] = true;
            }
        }
    }
}
