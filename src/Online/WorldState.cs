/*
 * Converts one skater's state to and from a single comma-separated text line, and cleans player
 * names so they fit that format. Encode writes the name followed by exactly Numbers values in a
 * fixed order and TryDecode reads them back in that same order, so the two must change together.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Skate.Online
{
    /// <summary>
    /// One skater's pose, for the shared park. Small and human-readable text.
    /// Position travels as full metres plus a rotation; the pose values are
    /// the full 9-field set.
    ///
    /// Line format (frame 'P', after the player id):
    ///   name,posX,posY,posZ,rotX,rotY,rotZ,rotW,deckX,deckY,deckZ,deckRotX..W,
    ///   bodyX,bodyY,bodyZ,bodyRotX..W,9 pose floats,speed,grounded,time,hiScore,paused,score
    /// </summary>
    public struct WorldState
    {
        /// <summary>
        /// 3+4 for the skater, 7 each for deck and body, 9 pose values and 6 trailing fields make
        /// 36; TryDecode rejects any other count.
        /// </summary>
        public const int Numbers = 36;             // numbers after the name
        public const int MaxNameLength = 16;

        public string name;
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 deckPos; public Quaternion deckRot;
        public Vector3 bodyPos; public Quaternion bodyRot;
        public PoseValues pose;
        public float speed;
        public bool grounded;
        public float time;
        public int hiScore;
        public bool paused;

        public int score;

        /// <summary>Strip anything that cannot appear in a relay line, bound the length.</summary>
        public static string CleanName(string s)
        {
            // Only ASCII letters, digits, space, hyphen and underscore are kept, so commas and
            // newlines cannot split a line; the cap applies before trimming, e.g. "  Al,ex "
            // becomes "Alex", and an empty result becomes "Skater".
            var sb = new StringBuilder();
            if (s != null)
                foreach (char c in s)
                {
                    if (sb.Length >= MaxNameLength) break;
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                        || c == ' ' || c == '-' || c == '_') sb.Append(c);
                }
            string t = sb.ToString().Trim();
            return t.Length > 0 ? t : "Skater";
        }

        public string Encode()
        {
            var sb = new StringBuilder(300);
            // Cleaned again here, so a name set directly on the struct cannot add separators.
            sb.Append(CleanName(name));
            F(sb, pos.x); F(sb, pos.y); F(sb, pos.z); Q(sb, rot);
            F(sb, deckPos.x); F(sb, deckPos.y); F(sb, deckPos.z); Q(sb, deckRot);
            F(sb, bodyPos.x); F(sb, bodyPos.y); F(sb, bodyPos.z); Q(sb, bodyRot);
            // A missing pose is sent as a default PoseValues so the field count stays fixed.
            var p = pose ?? new PoseValues();
            F(sb, p.bend); F(sb, p.lean); F(sb, p.sway);
            F(sb, p.armLUp); F(sb, p.armRUp); F(sb, p.armLFront); F(sb, p.armRFront);
            F(sb, p.forearm); F(sb, p.legSpread);
            F(sb, speed); sb.Append(grounded ? ",1" : ",0"); F(sb, time);
            // Scores are clamped to 0..999999 and pass through float, which holds every whole
            // number in that range exactly.
            F(sb, Mathf.Clamp(hiScore, 0, 999999));
            sb.Append(paused ? ",1" : ",0");
            F(sb, Mathf.Clamp(score, 0, 999999));
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark so commas only separate fields; '0.###'
        /// keeps at most three decimals, e.g. 1.23456 becomes 1.235 and 2.0 becomes 2.
        /// </summary>
        private static void F(StringBuilder sb, float v)
            => sb.Append(',').Append(v.ToString("0.###", CultureInfo.InvariantCulture));

        private static void Q(StringBuilder sb, Quaternion q)
        {
            F(sb, q.x); F(sb, q.y); F(sb, q.z); F(sb, q.w);
        }

        public static bool TryDecode(string line, out WorldState s)
        {
            s = default;
            if (string.IsNullOrEmpty(line)) return false;
            string[] f = line.Split(',');
            if (f.Length != 1 + Numbers) return false;
            var v = new float[Numbers];
            for (int i = 0; i < Numbers; i++)
                if (!float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])
                    || float.IsNaN(v[i]) || float.IsInfinity(v[i])) return false;
            s.name = CleanName(f[0]);
            s.pos = new Vector3(v[0], v[1], v[2]);
            // Rotations are renormalised since three-decimal rounding leaves them slightly off
            // unit length.
            s.rot = Norm(v[3], v[4], v[5], v[6]);
            s.deckPos = new Vector3(v[7], v[8], v[9]); s.deckRot = Norm(v[10], v[11], v[12], v[13]);
            s.bodyPos = new Vector3(v[14], v[15], v[16]); s.bodyRot = Norm(v[17], v[18], v[19], v[20]);
            s.pose = new PoseValues(v[21], v[22], v[23], v[24], v[25], v[26], v[27], v[28], v[29]);
            s.speed = v[30]; s.grounded = v[31] > 0.5f; s.time = v[32];
            s.hiScore = Mathf.Clamp(Mathf.RoundToInt(v[33]), 0, 999999);
            s.paused = v[34] > 0.5f;
            s.score = Mathf.Clamp(Mathf.RoundToInt(v[35]), 0, 999999);
            return true;
        }

        private static Quaternion Norm(float x, float y, float z, float w)
        {
            // A near-zero length gives identity instead of dividing by almost nothing, e.g.
            // (0,0,0,0) gives identity while (0,0,0,2) becomes (0,0,0,1).
            float m = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            return m < 1e-4f ? Quaternion.identity : new Quaternion(x / m, y / m, z / m, w / m);
        }
    }
}
