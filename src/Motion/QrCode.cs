/*
 * Builds a QR symbol for short text, as a grid of dark modules and as a texture. Encode picks the
 * smallest version from 1 to 5 that holds the UTF-8 bytes, packs mode, length, data and padding
 * into codewords, appends Reed-Solomon check bytes from Divisor and Mul, then draws the function
 * patterns and lays the codeword bits out column pair by column pair. It then tries all eight
 * masks, writing each mask's format bits with DrawFormat and scoring the result with Penalty, and
 * returns the lowest-scoring grid. ToTexture adds a light border and flips rows to suit the
 * texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Skate.Motion
{
    /// <summary>
    /// A small QR encoder — versions 1 to 5, byte mode, error correction L,
    /// a single error-correction block, mask chosen by penalty score.
    /// </summary>
    public static class QrCode
    {
        /// <summary>
        /// Indexed by version, so entry 0 is unused and only versions 1 to 5 are looked up.
        /// </summary>
        static readonly int[] DataWords = { 0, 19, 34, 55, 80, 108 };   // version 1..5, level L
        static readonly int[] EcWords = { 0, 7, 10, 15, 20, 26 };
        /// <summary>
        /// Versions 2 to 5 have a single alignment pattern centred at (a, a); a zero means none is
        /// drawn.
        /// </summary>
        static readonly int[] Align = { 0, 0, 18, 22, 26, 30 };          // centre of lone alignment pattern

        /// <summary>The matrix, or null if the text cannot fit in version 5-L.</summary>
        public static bool[,] Encode(string text)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(text);
            int version = 0;
            // Two codewords are held back for the 4-bit mode, the 8-bit length and up to 4
            // terminator bits. A 20-byte text fails version 1 (19 - 2 = 17) and fits version 2 (34
            // - 2 = 32), giving a 25-module grid.
            for (int v = 1; v <= 5; v++)
                if (data.Length <= DataWords[v] - 2) { version = v; break;}
            if (version == 0) return null;
            int size = 17 + version * 4;

            // --- data bits
            var bits = new List<bool>();
            // Appends the low count bits of value, most significant first.
            void Put(int value, int count) { for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); }
            Put(0x4, 4);                         // byte mode
            Put(data.Length, 8);
            foreach (byte b in data) Put(b, 8);
            // The terminator is shortened when capacity runs out: 17 bytes in version 1 take 4 + 8
            // + 136 = 148 of 152 bits, leaving room for exactly 4 zeros.
            Put(0, System.Math.Min(4, DataWords[version] * 8 - bits.Count));
            while (bits.Count % 8 != 0) bits.Add(false);

            var codewords = new byte[DataWords[version] + EcWords[version]];
            for (int i = 0; i < bits.Count; i++) if (bits[i]) codewords[i >> 3] |= (byte)(0x80 >> (i & 7));
            int n = bits.Count / 8;
            // Fills the remaining data codewords with alternating 0xEC and 0x11 pad bytes.
            for (int p = 0; n < DataWords[version]; p++) codewords[n++] = (byte)(p % 2 == 0 ? 0xEC : 0x11);

            // --- error correction (GF(256), polynomial 0x11D)
            var div = Divisor(EcWords[version]);
            var ec = new byte[EcWords[version]];
            // Polynomial division done as a shift register: each data codeword is folded into the
            // remainder, which ends up holding the check bytes copied after the data.
            for (int i = 0; i < DataWords[version]; i++)
            {
                int k = codewords[i] ^ ec[0];
                System.Array.Copy(ec, 1, ec, 0, ec.Length - 1);
                ec[ec.Length - 1] = 0;
                for (int j = 0; j < ec.Length; j++) ec[j] ^= Mul(div[j], k);
            }
            System.Array.Copy(ec, 0, codewords, DataWords[version], ec.Length);

            // --- matrix
            var m = new bool[size, size];            // dark
            var fn = new bool[size, size];           // function pattern, not codeword
            // Writes a module and marks it as reserved; coordinates outside the grid are dropped,
            // so finder separators at the grid edges are clipped silently.
            void Set(int x, int y, bool dark) { if (x < 0 || y < 0 || x >= size || y >= size) return; m[y, x] = dark; fn[y, x] = true; }
            // Draws a 9×9 square around the centre: rings at distance 2 and 4 are light, so the
            // 3×3 core and the ring at distance 3 are dark, and the outer ring forms the
            // separator.
            void Finder(int cx, int cy)
            {
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        int d = System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy));
                        Set(cx + dx, cy + dy, d != 2 && d != 4);
                    }
            }
            // Timing lines go first so that the finders drawn next overwrite their ends.
            for (int i = 0; i < size; i++) { Set(6, i, i % 2 == 0); Set(i, 6, i % 2 == 0); }
            Finder(3, 3); Finder(size - 4, 3); Finder(3, size - 4);
            if (Align[version] > 0)
            {
                int a = Align[version];
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        Set(a + dx, a + dy, System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != 1);
            }
            // Mask 0 is only a placeholder here, so the format areas are reserved before data
            // placement; the real bits are written for each mask below.
            DrawFormat(0, size, Set);

            int bitCount = codewords.Length * 8, bitIndex = 0;
            // Column pairs run right to left, and column 6 is skipped by moving that pair one
            // column left. Modules left over once bitCount is used up stay light.
            for (int right = size - 1; right >= 1; right -= 2)
            {
                if (right == 6) right = 5;
                for (int vert = 0; vert < size; vert++)
                    for (int j = 0; j < 2; j++)
                    {
                        int x = right - j;
                        // Flips direction on each pair: in version 1 the pairs starting at 20, 16
                        // and 12 go upward and those at 18 and 14 go downward, and the shift at
                        // column 6 keeps the alternation.
                        bool upward = ((right + 1) & 2) == 0;
                        int y = upward ? size - 1 - vert : vert;
                        if (fn[y, x] || bitIndex >= bitCount) continue;
                        m[y, x] = ((codewords[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0;
                        bitIndex++;
                    }
            }

            // --- masking, by penalty
            bool[,] best = null; int bestScore = int.MaxValue;
            // Because the comparison is strict, a tie keeps the lower mask number.
            for (int mask = 0; mask < 8; mask++)
            {
                var t = (bool[,])m.Clone();
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        if (!fn[y, x] && MaskBit(mask, x, y)) t[y, x] = !t[y, x];
                DrawFormat(mask, size, (x, y, d) => t[y, x] = d);
                int s = Penalty(t, size);
                if (s < bestScore) { bestScore = s; best = t; }
            }
            return best;
        }

        static bool MaskBit(int mask, int x, int y)
        {
            switch (mask)
            {
                case 0: return (x + y) % 2 == 0;
                case 1: return y % 2 == 0;
                case 2: return x % 3 == 0;
                case 3: return (x + y) % 3 == 0;
                case 4: return (x / 3 + y / 2) % 2 == 0;
                case 5: return (x * y % 2) + (x * y % 3) == 0;
                case 6: return ((x * y % 2) + (x * y % 3)) % 2 == 0;
                default: return ((x + y) % 2 + x * y % 3) % 2 == 0;
            }
        }

        /// <summary>
        /// Rows are scanned with hv 0 and columns with hv 1, along the same index a. Each run
        /// reaching five modules adds 3, and every further module adds 1.
        /// </summary>
        static int Penalty(bool[,] m, int n)
        {
            int p = 0, dark = 0;
            for (int a = 0; a < n; a++)
                for (int hv = 0; hv < 2; hv++)
                {
                    int run = 1;
                    for (int i = 1; i < n; i++)
                    {
                        bool prev = hv == 0 ? m[a, i - 1] : m[i - 1, a];
                        bool cur = hv == 0 ? m[a, i] : m[i, a];
                        if (cur == prev) { run++; if (run == 5) p += 3; else if (run > 5) p++; }
                        else run = 1;
                    }
                    // finder-like patterns with four light modules on one side
                    for (int i = 0; i + 11 <= n; i++)
                    {
                        bool f = true, r = true;
                        // Each 11-module window that matches either sequence exactly adds 40.
                        int[] pat = { 1, 0, 1, 1, 1, 0, 1, 0, 0, 0, 0 };
                        int[] rev = { 0, 0, 0, 0, 1, 0, 1, 1, 1, 0, 1 };
                        for (int j = 0; j < 11; j++)
                        {
                            bool v = hv == 0 ? m[a, i + j] : m[i + j, a];
                            if (v != (pat[j] == 1)) f = false;
                            if (v != (rev[j] == 1)) r = false;
                        }
                        if (f) p += 40;
                        if (r) p += 40;
                    }
                }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (m[y, x]) dark++;
                    // Every 2×2 block of one colour adds 3, and overlapping blocks count
                    // separately.
                    if (x + 1 < n && y + 1 < n && m[y, x] == m[y, x + 1] && m[y, x] == m[y + 1, x] && m[y, x] == m[y + 1, x + 1])
                        p += 3;
                }
            int total = n * n;
            // Scores the dark ratio's distance from half: in version 1 (441 modules) with 260
            // dark, |5200 - 4410| = 790, (790 + 440) / 441 = 2, and 2 - 1 = 1 adds 10.
            int k = (System.Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
            return p + System.Math.Max(0, k) * 10;
        }

        static void DrawFormat(int mask, int size, System.Action<int, int, bool> set)
        {
            // The level bits sit above the 3-bit mask; a 10-bit remainder from division by 0x537
            // is appended, and the whole 15-bit word is XORed with 0x5412.
            int data = (1 << 3) | mask;               // level L
            int rem = data;
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            int bits = ((data << 10) | rem) ^ 0x5412;
            bool Bit(int i) => ((bits >> i) & 1) != 0;
            // The first copy runs down column 8 and then left along row 8, stepping around the
            // timing lines at row and column 6.
            for (int i = 0; i <= 5; i++) set(8, i, Bit(i));
            set(8, 7, Bit(6)); set(8, 8, Bit(7)); set(7, 8, Bit(8));
            for (int i = 9; i < 15; i++) set(14 - i, 8, Bit(i));
            // The second copy is split between the top-right and bottom-left corners, and the
            // module at (8, size - 8) is always dark.
            for (int i = 0; i < 8; i++) set(size - 1 - i, 8, Bit(i));
            for (int i = 8; i < 15; i++) set(8, size - 15 + i, Bit(i));
            set(8, size - 8, true);
        }

        /// <summary>
        /// Multiplies out the factors (x - 2^i) for i from 0 to degree - 1, keeping coefficients
        /// highest first without the leading 1.
        /// </summary>
        static byte[] Divisor(int degree)
        {
            var d = new byte[degree]; d[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    d[j] = Mul(d[j], root);
                    if (j + 1 < degree) d[j] ^= d[j + 1];
                }
                root = Mul(root, 0x02);
            }
            return d;
        }

        static byte Mul(int x, int y)
        {
            int z = 0;
            for (int i = 7; i >= 0; i--)
            {
                // Multiplies bit by bit from the top of y; when the shift pushes a bit past bit 7,
                // XOR with 285 (0x11D) reduces it back into a byte.
                z = (z << 1) ^ ((z >> 7) * 285);
                z ^= ((y >> i) & 1) * x;
            }
            return (byte)z;
        }

        /// <summary>
        /// One pixel per module with a four-module quiet zone, point-filtered;
        /// null if the text does not fit.
        /// </summary>
        public static Texture2D ToTexture(string text)
        {
            var m = Encode(text);
            if (m == null) return null;
            int n = m.GetLength(0), quiet = 4, total = n + quiet * 2;
            var t = new Texture2D(total, total, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[total * total];
            for (int y = 0; y < total; y++)
                for (int x = 0; x < total; x++)
                {
                    // Texture row 0 is the bottom row, so qy is flipped to keep matrix row 0 at
                    // the top; any pixel outside the matrix is part of the light border.
                    int qx = x - quiet, qy = n - 1 - (y - quiet);
                    bool dark = qx >= 0 && qy >= 0 && qx < n && qy < n && m[qy, qx];
                    px[y * total + x] = dark ? new Color32(0, 0, 0, 255)
                                              : new Color32(255, 255, 255, 255);
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
