// Stand-in for UnityEngine's rendering objects, camera and screen. There is no renderer: lines,
// materials and renderers only hold what they are given, and a texture read off the screen is a
// blank frame of the screen's size (EncodeToPNG gives a real PNG of it).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8,
    }

    public enum ShadowCastingMode
    {
        Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3,
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5,
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, while Unity's Shader.Find gives null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader? Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader? shader) => this.shader = shader;

        public Shader? shader { get; }
        public int renderQueue { get; set; }
        public void SetInt(string property, int value) => _values[property] = value;
        public void SetColor(string property, Color value) => _values[property] = value;
    }

    public class Renderer : Component
    {
        public Material? sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    /// <summary>
    /// Camera.main in this stub is the first enabled camera on an active object, with no check of
    /// the MainCamera tag that Unity's Camera.main requires.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the scene (the game has one).</summary>
        public static Camera? main => EngineLoop.Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.Components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
    }

    public static class Screen
    {
        /// <summary>Set by the host (the stand-in's own setter).</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4,
    }

    public class Texture2D : Object
    {
        private readonly byte[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored: the buffer always holds 3 bytes a
            // pixel, RGB, even for RGBA32.
            _pixels = new byte[width * height * 3];
        }

        public int width { get; }
        public int height { get; }

        /// <summary>Copies a rectangle of the screen; with no renderer the screen is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // The source rectangle and the destination offsets are ignored, and the whole texture
            // is zeroed to black, while Unity copies only the given rectangle from the screen.
            Array.Clear(_pixels, 0, _pixels.Length);
        }

        /// <summary>
        /// Empty in this stub, while Unity's Apply uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>A PNG of the texture: 8-bit RGB, one filter byte a row, zlib-deflated.</summary>
        public byte[] EncodeToPNG()
        {
            MemoryStream raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                raw.Write(_pixels, y * width * 3, width * 3);
            }
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(zlib, CompressionLevel.Fastest, true)) raw.WriteTo(deflate);
            WriteBigEndian(zlib, Adler32(raw.ToArray()));

            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            MemoryStream header = new MemoryStream();
            WriteBigEndian(header, (uint)width);
            WriteBigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            WriteBigEndian(png, (uint)data.Length);
            byte[] typeAndData = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) typeAndData[i] = (byte)type[i];
            Array.Copy(data, 0, typeAndData, 4, data.Length);
            png.Write(typeAndData, 0, typeAndData.Length);
            WriteBigEndian(png, Crc32(typeAndData));
        }

        private static void WriteBigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }

    public class Sprite : Object
    {
    }
}
