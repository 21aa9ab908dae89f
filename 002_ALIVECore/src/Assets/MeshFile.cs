using System;
using System.IO;

namespace ALIVE.Core.Assets
{
    /// <summary>A model in the ALVM1 form the client reads: vertices are positions,
    /// normals and texture coordinates, triangles are 32-bit indices into them, all
    /// little-endian. The counts are checked before anything of the body is taken,
    /// since the file is untrusted.</summary>
    public sealed class MeshFile
    {
        public const int MaxVertices = 200_000;
        public const int MaxIndices = 600_000;

        private MeshFile(float[] positions, float[] normals, float[] uvs, int[] indices)
        {
            Positions = positions;
            Normals = normals;
            Uvs = uvs;
            Indices = indices;
        }

        /// <summary>Three floats per vertex.</summary>
        public float[] Positions { get; }
        /// <summary>Three floats per vertex.</summary>
        public float[] Normals { get; }
        /// <summary>Two floats per vertex.</summary>
        public float[] Uvs { get; }
        /// <summary>Three indices per triangle.</summary>
        public int[] Indices { get; }

        public int VertexCount => Positions.Length / 3;

        /// <summary>Accepts nothing but a complete ALVM1 body: a foreign file, a
        /// future version and a body that ends early are all refused, because the
        /// client has nothing meaningful to draw from any of them.</summary>
        public static MeshFile Read(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            try
            {
                using (var stream = new MemoryStream(bytes, writable: false))
                using (var reader = new BinaryReader(stream))
                {
                    // || stops at the first wrong byte; a file under four bytes ends in
                    // EndOfStreamException and is reported as ending early.
                    if (reader.ReadByte() != 0x41 || reader.ReadByte() != 0x4C ||
                        reader.ReadByte() != 0x56 || reader.ReadByte() != 0x4D)
                        throw new InvalidDataException("not an ALVM model");

                    var version = reader.ReadUInt16();
                    reader.ReadUInt16(); // flags
                    // The flags are passed over unchecked; only the version decides.
                    if (version != 1)
                        throw new InvalidDataException("ALVM version " + version + " is not known");

                    var vertices = reader.ReadUInt32();
                    var indices = reader.ReadUInt32();
                    if (vertices == 0 || vertices > MaxVertices)
                        throw new InvalidDataException(
                            "a model needs 1 to " + MaxVertices + " vertices, not " + vertices);
                    if (indices == 0 || indices > MaxIndices || indices % 3 != 0)
                        throw new InvalidDataException(
                            "a model needs whole triangles, up to " + MaxIndices + " indices, not " + indices);

                    // 16 header bytes (signature, version, flags, two counts), 32 per vertex for
                    // eight floats, 4 per index: three vertices and three indices make 16 + 96 +
                    // 12 = 124 bytes. Long arithmetic cannot overflow, and the exact match refuses
                    // trailing bytes too.
                    var expected = 16L + vertices * 32L + indices * 4L;
                    if (bytes.LongLength != expected)
                        throw new InvalidDataException(
                            "the model is " + bytes.LongLength + " bytes; its counts say " + expected);

                    var count = checked((int)vertices);
                    // The body is planar: all positions, then all normals, then all texture
                    // coordinates, then the indices.
                    var positions = Floats(reader, count * 3);
                    var normals = Floats(reader, count * 3);
                    var uvs = Floats(reader, count * 2);
                    var triangles = new int[indices];
                    for (var i = 0; i < triangles.Length; i++)
                    {
                        var index = reader.ReadUInt32();
                        // Every index must name an existing vertex; with vertices at most 200000
                        // the checked cast below cannot fail.
                        if (index >= vertices)
                            throw new InvalidDataException("triangle index " + index + " is past the last vertex");
                        triangles[i] = checked((int)index);
                    }

                    return new MeshFile(positions, normals, uvs, triangles);
                }
            }
            catch (EndOfStreamException err)
            {
                throw new InvalidDataException("the model ends early", err);
            }
        }

        private static float[] Floats(BinaryReader reader, int count)
        {
            var values = new float[count];
            for (var i = 0; i < count; i++)
            {
                var value = reader.ReadSingle();
                // NaN and infinities are refused in every array, texture coordinates included.
                if (float.IsNaN(value) || float.IsInfinity(value))
                    throw new InvalidDataException("the model holds a number that is not finite");
                values[i] = value;
            }
            return values;
        }
    }
}
