using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.Direct3D.Device;
using Effect = Microsoft.DirectX.Direct3D.Effect;

namespace RollinCoaster
{
    /// <summary>
    /// Helpers shared by the whole game: bookkeeping of buffers, textures and effects, the binary
    /// readers and writers of the data files, and small math, colour and text helpers.
    /// Binary layouts: a Vector3 is three floats; an array is an Int32 count (-1 for null) followed by
    /// its items; enums are stored as Int32; a Material is its three colours as RGBA floats followed
    /// by the specular sharpness; a null marker is one bool (true = is a null).
    /// </summary>
    public static class CommonTasks
    {
        // every texture loaded through LoadTexture and kept in the cache, with its file name
        public static Texture[] textures = new Texture[0];
        static string[] textureFilenames = new string[0];
        // every effect created through CreateEffect
        public static Effect[] effects = new Effect[0];

        static List<VertexBuffer> vertexBuffers = new List<VertexBuffer>();
        static List<IndexBuffer> indexBuffers = new List<IndexBuffer>();

        public static void AddVB(VertexBuffer vb) { vertexBuffers.Add(vb); }
        public static void RemoveVB(VertexBuffer vb) { vertexBuffers.Remove(vb); }
        public static void AddIB(IndexBuffer ib) { indexBuffers.Add(ib); }
        public static void RemoveIB(IndexBuffer ib) { indexBuffers.Remove(ib); }
        public static int NumberOfVBs() { return vertexBuffers.Count; }
        public static int NumberOfIBs() { return indexBuffers.Count; }

        /// <summary>
        /// Disposes every buffer still registered; done when the device is destroyed.
        /// </summary>
        public static void DisposeBuffers()
        {
            foreach (VertexBuffer vb in vertexBuffers) vb.Dispose();
            foreach (IndexBuffer ib in indexBuffers) ib.Dispose();
            vertexBuffers.Clear();
            indexBuffers.Clear();
        }

        public static Texture LoadTexture(Device device, string filename)
        {
            return LoadTexture(device, filename, false);
        }

        /// <summary>
        /// Loads textures/filename. A texture that is not temporary is cached by its file name, so
        /// loading the same name again gives the same texture. A file that cannot be loaded is
        /// reported and gives null.
        /// </summary>
        public static Texture LoadTexture(Device device, string filename, bool isTemporaryTexture)
        {
            if (!isTemporaryTexture)
            {
                int index = Array.IndexOf(textureFilenames, filename);
                if (index >= 0) return textures[index];
            }

            Texture texture;
            try
            {
                texture = TextureLoader.FromFile(device, GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + filename);
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to load texture " + filename + ": " + e.Message);
                return null;
            }

            if (!isTemporaryTexture)
            {
                textures = AddToArray(textures, texture);
                textureFilenames = AddToArray(textureFilenames, filename);
            }
            return texture;
        }

        /// <summary>
        /// Forgets the cached textures without disposing them: textures loaded at device creation
        /// stay in use.
        /// </summary>
        public static void FlushTextureArray()
        {
            textures = new Texture[0];
            textureFilenames = new string[0];
        }

        public static void DisposeTextures()
        {
            foreach (Texture texture in textures) texture.Dispose();
            FlushTextureArray();
        }

        /// <summary>
        /// Compiles effects/effectFilename; each call gives a new effect.
        /// </summary>
        public static Effect CreateEffect(Device device, string effectFilename)
        {
            string errors;
            Effect effect = Effect.FromFile(device, GameSetup.executablePath + "/" + GameSetup.effectPath + "/" + effectFilename, null, null, new ShaderFlags(), null, out errors);
            if (errors.Length > 0)
            {
                MessageBox.Show("Error when compiling .fx file:" + errors);
            }
            effects = AddToArray(effects, effect);
            return effect;
        }

        public static void DisposeEffects()
        {
            foreach (Effect effect in effects) effect.Dispose();
            effects = new Effect[0];
        }

        static T[] AddToArray<T>(T[] array, T value)
        {
            T[] newArray = new T[array.Length + 1];
            array.CopyTo(newArray, 0);
            newArray[array.Length] = value;
            return newArray;
        }

        // binary readers and writers

        public static void WriteToBinary(Vector3 v, BinaryWriter w)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        public static Vector3 Vec3FromBinary(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        // An array starts with its count, or -1 for null; the items follow.
        static void WriteArray<T>(T[] array, BinaryWriter w, Action<T> writeItem)
        {
            if (array == null)
            {
                w.Write(-1);
                return;
            }
            w.Write(array.Length);
            foreach (T item in array) writeItem(item);
        }

        static T[] ReadArray<T>(BinaryReader r, Func<T> readItem)
        {
            int count = r.ReadInt32();
            if (count < 0) return null;
            T[] array = new T[count];
            for (int i = 0; i < count; i++) array[i] = readItem();
            return array;
        }

        public static void WriteToBinary(Vector3[] v, BinaryWriter w) { WriteArray(v, w, item => WriteToBinary(item, w)); }
        public static Vector3[] Vec3ArrayFromBinary(BinaryReader r) { return ReadArray(r, () => Vec3FromBinary(r)); }

        public static void WriteToBinary(float[] v, BinaryWriter w) { WriteArray(v, w, w.Write); }
        public static float[] FloatArrayFromBinary(BinaryReader r) { return ReadArray(r, r.ReadSingle); }

        public static void WriteToBinary(int[] v, BinaryWriter w) { WriteArray(v, w, w.Write); }
        public static int[] IntArrayFromBinary(BinaryReader r) { return ReadArray(r, r.ReadInt32); }

        public static void WriteToBinary(bool[] v, BinaryWriter w) { WriteArray(v, w, w.Write); }
        public static bool[] BoolArrayFromBinary(BinaryReader r) { return ReadArray(r, r.ReadBoolean); }

        public static void WriteToBinary(string[] v, BinaryWriter w) { WriteArray(v, w, w.Write); }
        public static string[] StringArrayFromBinary(BinaryReader r) { return ReadArray(r, r.ReadString); }

        public static void WriteToBinary(JoystickHandler.Action[] map, BinaryWriter w) { WriteArray(map, w, item => w.Write((int)item)); }
        public static JoystickHandler.Action[] JoystickActionFromBinary(BinaryReader r) { return ReadArray(r, () => (JoystickHandler.Action)r.ReadInt32()); }

        public static void WriteToBinary(MouseKeyboardHandler.Action[] map, BinaryWriter w) { WriteArray(map, w, item => w.Write((int)item)); }
        public static MouseKeyboardHandler.Action[] MouseActionFromBinary(BinaryReader r) { return ReadArray(r, () => (MouseKeyboardHandler.Action)r.ReadInt32()); }

        public static void WriteToBinary(Key[] keys, BinaryWriter w) { WriteArray(keys, w, item => w.Write((int)item)); }
        public static Key[] KeyArrayFromBinary(BinaryReader r) { return ReadArray(r, () => (Key)r.ReadInt32()); }

        static void WriteToBinary(ColorValue c, BinaryWriter w)
        {
            w.Write(c.Red);
            w.Write(c.Green);
            w.Write(c.Blue);
            w.Write(c.Alpha);
        }

        static ColorValue ColorFromBinary(BinaryReader r)
        {
            return new ColorValue(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        public static void WriteToBinary(Material m, BinaryWriter w)
        {
            WriteToBinary(m.AmbientColor, w);
            WriteToBinary(m.DiffuseColor, w);
            WriteToBinary(m.SpecularColor, w);
            w.Write(m.SpecularSharpness);
        }

        public static Material MaterialFromBinary(BinaryReader r)
        {
            Material m = new Material();
            m.AmbientColor = ColorFromBinary(r);
            m.DiffuseColor = ColorFromBinary(r);
            m.SpecularColor = ColorFromBinary(r);
            m.SpecularSharpness = r.ReadSingle();
            return m;
        }

        public static void WriteIsANullToBinary(BinaryWriter w) { w.Write(true); }
        public static void WriteIsNotANullToBinary(BinaryWriter w) { w.Write(false); }
        public static bool ReadIsANullFromBinary(BinaryReader r) { return r.ReadBoolean(); }

        // math, colour and text helpers

        /// <summary>
        /// The plane's normal (A, B, C), of unit length.
        /// </summary>
        public static Vector3 PlaneNormal(Plane plane)
        {
            Vector3 normal = new Vector3(plane.A, plane.B, plane.C);
            normal.Normalize();
            return normal;
        }

        public static float Saturate(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        /// <summary>
        /// A colour from 0..255 channels; values outside are clamped.
        /// </summary>
        public static Color ColorFromRGBA(int r, int g, int b, int a)
        {
            return Color.FromArgb(Clamp255(a), Clamp255(r), Clamp255(g), Clamp255(b));
        }

        /// <summary>
        /// A colour from 0..1 channels; values outside are clamped.
        /// </summary>
        public static Color ColorFromRGBA(float r, float g, float b, float a)
        {
            return ColorFromRGBA((int)(Saturate(r) * 255f), (int)(Saturate(g) * 255f), (int)(Saturate(b) * 255f), (int)(Saturate(a) * 255f));
        }

        static int Clamp255(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        public static string VecToStr(Vector3 v, string format)
        {
            return "(" + v.X.ToString(format) + ", " + v.Y.ToString(format) + ", " + v.Z.ToString(format) + ")";
        }

        /// <summary>
        /// A time in seconds as m:ss:hh (minutes, seconds, hundredths).
        /// </summary>
        public static string MinuteSecHundrethString(float seconds)
        {
            int hundreths = (int)(seconds * 100f);
            return (hundreths / 6000).ToString() + ":" + (hundreths / 100 % 60).ToString("00") + ":" + (hundreths % 100).ToString("00");
        }

        // int[] helpers; a null array holds nothing

        public static bool IsIn(int[] array, int value, out int index)
        {
            index = array == null ? -1 : Array.IndexOf(array, value);
            return index >= 0;
        }

        /// <summary>
        /// Appends value unless the array holds it already; added tells whether it was appended.
        /// </summary>
        public static int[] AddUniqueToArray(int[] array, int value, out bool added)
        {
            int index;
            added = !IsIn(array, value, out index);
            if (!added) return array;
            return AddToArray(array ?? new int[0], value);
        }

        /// <summary>
        /// The array without the elements equal to value, in order; removed counts them.
        /// </summary>
        public static int[] RemoveFromArray(int[] array, int value, out int removed)
        {
            int[] kept = Array.FindAll(array, item => item != value);
            removed = array.Length - kept.Length;
            return kept;
        }
    }
}
