/*
 * Turns STL bytes into DriveGeometry with one vertex per triangle corner, so the indices simply
 * run 0, 1, 2, … and normals are stored per vertex. Read takes the binary path only when the byte
 * length exactly matches the triangle count in the header, and otherwise parses the data as ASCII
 * text. Both paths build normals from the triangle's vertices through FixNormal, the binary path
 * only where the stored normal is zero.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Cpq.Core.Models;

namespace Cpq.Kompas.Addin
{
    /// <summary>Сырой парсер STL (binary и ASCII) → DriveGeometry (positions/normals/triangles).</summary>
    public static class StlReader
    {
        public static DriveGeometry Read(byte[] data)
        {
            // 84 bytes is the 80-byte header plus the 4-byte triangle count, the smallest possible
            // binary file.
            if (data == null || data.Length < 84)
            {
                return null;
            }

            // binary?
            var count = BitConverter.ToUInt32(data, 80);
            // Each binary record is 50 bytes, and computing in ulong avoids overflow for huge
            // counts. Example: a count of 2 needs exactly 184 bytes; any other length, such as an
            // ASCII file, goes to ReadAscii.
            var expected = 84 + (ulong)count * 50;
            if ((ulong)data.Length == expected)
            {
                return ReadBinary(data, count);
            }

            return ReadAscii(Encoding.ASCII.GetString(data));
        }

        private static DriveGeometry ReadBinary(byte[] data, uint count)
        {
            // A file with zero triangles yields null, which TryTessellate reports as an empty or
            // damaged STL.
            if (count == 0)
            {
                return null;
            }

            var positions = new float[count * 9];
            var normals = new float[count * 9];
            var triangles = new int[count * 3];
            var off = 84;
            for (var t = 0; t < count; t++)
            {
                // Each record holds a 12-byte normal, three 12-byte vertices and 2 trailing bytes,
                // which the 50-byte step skips.
                var nx = BitConverter.ToSingle(data, off);
                var ny = BitConverter.ToSingle(data, off + 4);
                var nz = BitConverter.ToSingle(data, off + 8);
                for (var v = 0; v < 3; v++)
                {
                    var p = off + 12 + v * 12;
                    // Start of vertex v of triangle t in the output arrays; for example, triangle
                    // 1, vertex 2 starts at (1*3+2)*3 = 15.
                    var vi = (t * 3 + v) * 3;
                    positions[vi] = BitConverter.ToSingle(data, p);
                    positions[vi + 1] = BitConverter.ToSingle(data, p + 4);
                    positions[vi + 2] = BitConverter.ToSingle(data, p + 8);
                    normals[vi] = nx; normals[vi + 1] = ny; normals[vi + 2] = nz;
                    triangles[t * 3 + v] = t * 3 + v;
                }

                // Нулевую нормаль пересчитать по вершинам треугольника.
                FixNormal(positions, normals, t);

                off += 50;
            }

            return new DriveGeometry { Positions = positions, Normals = normals, Triangles = triangles, AppearanceName = "Default" };
        }

        private static DriveGeometry ReadAscii(string text)
        {
            var verts = new System.Collections.Generic.List<float>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // Only vertex lines are read and facet normal lines are ignored, so normals are
                // always recomputed below; a malformed number makes float.Parse throw out of Read.
                if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length < 4)
                {
                    continue;
                }

                for (var i = 1; i <= 3; i++)
                {
                    verts.Add(float.Parse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture));
                }
            }

            // Incomplete triangles at the end are dropped: 20 floats give n = 2, and the last 2
            // floats are discarded.
            var n = verts.Count / 9;
            if (n == 0)
            {
                return null;
            }

            var positions = verts.Take(n * 9).ToArray();
            var normals = new float[positions.Length];
            var triangles = new int[n * 3];
            for (var t = 0; t < n; t++)
            {
                for (var v = 0; v < 3; v++)
                {
                    triangles[t * 3 + v] = t * 3 + v;
                }

                FixNormal(positions, normals, t, force: true);
            }

            return new DriveGeometry { Positions = positions, Normals = normals, Triangles = triangles, AppearanceName = "Default" };
        }

        private static void FixNormal(float[] p, float[] n, int t, bool force = false)
        {
            var i = t * 9;
            // Unless force is set, a stored non-zero normal is kept.
            if (!force && (n[i] != 0 || n[i + 1] != 0 || n[i + 2] != 0))
            {
                return;
            }

            // The normal is the normalised cross product of the edges v1-v0 and v2-v0. Example:
            // the vertices (0,0,0), (1,0,0) and (0,1,0) give (0,0,1) with length 1.
            var ax = p[i + 3] - p[i]; var ay = p[i + 4] - p[i + 1]; var az = p[i + 5] - p[i + 2];
            var bx = p[i + 6] - p[i]; var by = p[i + 7] - p[i + 1]; var bz = p[i + 8] - p[i + 2];
            var cx = ay * bz - az * by;
            var cy = az * bx - ax * bz;
            var cz = ax * by - ay * bx;
            var len = (float)Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // A degenerate triangle has zero length, so +Z is used to avoid dividing by zero.
            if (len <= 0)
            {
                cx = 0; cy = 0; cz = 1; len = 1;
            }

            // All three vertices of the triangle get the same flat normal.
            for (var v = 0; v < 3; v++)
            {
                n[i + v * 3] = cx / len;
                n[i + v * 3 + 1] = cy / len;
                n[i + v * 3 + 2] = cz / len;
            }
        }
    }
}
