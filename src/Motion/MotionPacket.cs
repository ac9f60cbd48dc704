using System;
using System.Globalization;
using System.Text;

namespace Skate.Motion
{
    /// <summary>
    /// Wire format shared by the phone sender and the game receiver.
    ///
    ///     SK1,seq,gx,gy,gz,rx,ry,rz,ax,ay,az
    ///
    /// g = gravity in g, r = gyroscope in rad/s, a = linear acceleration in g.
    /// ASCII on purpose: it is trivial to debug with any UDP tool.
    /// </summary>
    public static class MotionPacket
    {
        public const string Magic = "SK1";
        public const int DefaultPort = 47777;

        public static byte[] Encode(in MotionSample s)
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append(Magic).Append(',').Append(s.sequence);
            Append(sb, s.gx); Append(sb, s.gy); Append(sb, s.gz);
            Append(sb, s.rx); Append(sb, s.ry); Append(sb, s.rz);
            Append(sb, s.ax); Append(sb, s.ay); Append(sb, s.az);
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        static void Append(StringBuilder sb, float v)
        {
            // InvariantCulture keeps the decimal separator '.', so it can never clash with the ','
            // field separator. "0.####" keeps four decimals with no exponent, so values under
            // 0.00005 are sent as 0.
            sb.Append(',').Append(v.ToString("0.####", CultureInfo.InvariantCulture));
        }

        public static bool TryDecode(byte[] data, int length, out MotionSample s)
        {
            s = default;
            // This cheaply rejects fragments too short for the header before any string is built.
            if (data == null || length < 8) return false;

            string text = Encoding.ASCII.GetString(data, 0, length);
            string[] parts = text.Split(',');
            // The packet needs exactly the magic, the sequence and nine floats. A missing or extra
            // field drops the whole packet.
            if (parts.Length != 11 || parts[0] != Magic) return false;

            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.sequence))
                return false;

            float[] f = new float[9];
            for (int i = 0; i < 9; i++)
            {
                if (!float.TryParse(parts[2 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]))
                    return false;
                // TryParse accepts the texts "NaN" and "Infinity", so they are rejected here.
                if (float.IsNaN(f[i]) || float.IsInfinity(f[i])) return false;  // line noise
            }

            s.gx = f[0]; s.gy = f[1]; s.gz = f[2];
            s.rx = f[3]; s.ry = f[4]; s.rz = f[5];
            s.ax = f[6]; s.ay = f[7]; s.az = f[8];
            return true;
        }
    }
}
