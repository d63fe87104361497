using System;
using System.IO;

namespace ZalvaTor
{
    /// <summary>
    /// The saved data of one terrain compiler (the bytes under ZDOVars.s_TCData), read and written
    /// without the terrain being loaded: version 1, the operation count, the grid width and the
    /// vertex count, then per vertex a height flag with its level and smooth deltas, then the vertex
    /// count again and per vertex a paint flag with its four colour channels. Vertex i is row
    /// i / pitch and column i % pitch.
    /// </summary>
    internal sealed class RemoteTerrainData
    {
        public int Operations;
        public bool[] Height;
        public float[] Level, Smooth;
        /// <summary>Four channels per vertex: red is dirt, green cultivated ground, blue paving.</summary>
        public float[] Color;
        bool[] _painted;
        int _pitch;

        /// <summary>
        /// Empty data is a compiler with no edits yet. Anything that is not a whole record of a
        /// pitch by pitch grid throws, so a bad packet is refused before it is written anywhere.
        /// </summary>
        internal static RemoteTerrainData Read(byte[] data, int pitch)
        {
            if (pitch < 2) throw new InvalidOperationException("Invalid terrain grid");
            int n = pitch * pitch;
            var terrain = new RemoteTerrainData { Height = new bool[n], Level = new float[n], Smooth = new float[n], Color = new float[n * 4], _painted = new bool[n], _pitch = pitch };
            if (data == null || data.Length == 0) return terrain;
            try
            {
                var package = new ZPackage(data);
                if (package.ReadInt() != 1) throw new InvalidOperationException("Unknown terrain data version");
                terrain.Operations = package.ReadInt();
                if (package.ReadInt() + 1 != pitch || package.ReadInt() != n) throw new InvalidOperationException("Terrain data does not match its grid");
                for (int i = 0; i < n; i++)
                    if (terrain.Height[i] = package.ReadBool()) { terrain.Level[i] = package.ReadSingle(); terrain.Smooth[i] = package.ReadSingle(); }
                if (package.ReadInt() != n) throw new InvalidOperationException("Terrain paint does not match its grid");
                for (int i = 0; i < n; i++)
                    if (terrain._painted[i] = package.ReadBool())
                        for (int c = 0; c < 4; c++) terrain.Color[i * 4 + c] = package.ReadSingle();
            }
            catch (EndOfStreamException) { throw new InvalidOperationException("Truncated terrain data"); }
            return terrain;
        }

        internal byte[] Write()
        {
            var package = new ZPackage();
            int n = Height.Length;
            package.Write(1); package.Write(Operations); package.Write(_pitch - 1); package.Write(n);
            for (int i = 0; i < n; i++)
            {
                package.Write(Height[i]);
                if (Height[i]) { package.Write(Level[i]); package.Write(Smooth[i]); }
            }
            package.Write(n);
            for (int i = 0; i < n; i++)
            {
                package.Write(_painted[i]);
                if (_painted[i]) for (int c = 0; c < 4; c++) package.Write(Color[i * 4 + c]);
            }
            return package.GetArray();
        }

        /// <summary>
        /// Lowers one surveyed vertex to the floor, as a level operation does: the survey's level
        /// and smooth deltas and its ground height give the untouched ground under the vertex, and
        /// the new level delta puts it at the floor with no smoothing left. (x, z) is the cell the
        /// vertex belongs to.
        /// </summary>
        internal void Cut(int vertex, float level, float smooth, float original, float floor, float x, float z)
        {
            float ground = original - level - smooth;
            Height[vertex] = true; Level[vertex] = floor - ground; Smooth[vertex] = 0f;
            Operations++;
        }

        /// <summary>
        /// Paints the captured vertex of a path cell as dirt, as the dirt-painting terrain operation
        /// does; heights stay as they are. (x, y, z) is the centre of the cell on the ground.
        /// </summary>
        internal void Path(AccessPaintRef r, float x, float y, float z)
        {
            _painted[r.Index] = true;
            Color[r.Index * 4] = 1f; Color[r.Index * 4 + 1] = 0f; Color[r.Index * 4 + 2] = 0f; Color[r.Index * 4 + 3] = 1f;
            Operations++;
        }
    }
}
