// Stand-in for Managed DirectX 1.1, namespace Microsoft.DirectX.Direct3D (with the D3DX types it holds).
// The renderer is a plain stand-in: the device draws nothing, but every resource keeps what the game hands
// it (buffers their data, effects their parameter values, textures their size). Loaders read the file they
// are given and throw when it is missing, like the real ones. Colours, materials and Geometry.IntersectTri
// compute for real. The caps describe a shader 3.0 device; the display modes come from the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public class GraphicsException : DirectXException { }
    public class DeviceLostException : GraphicsException { }
    public class DeviceNotResetException : GraphicsException { }

    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }
    [Flags] public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }
    [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum DepthFormat { D24S8 = 75 }
    public enum Format { Unknown = 0, X8R8G8B8 = 22 }
    public enum PresentInterval { Default = 0, One = 1, Immediate = unchecked((int)0x80000000) }
    public enum SwapEffect { Discard = 1 }
    public enum Pool { Default = 0, Managed = 1 }
    [Flags] public enum Usage { None = 0, WriteOnly = 8, Points = 0x40, Dynamic = 0x200 }
    [Flags] public enum LockFlags { None = 0 }
    public enum PrimitiveType { PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4 }
    [Flags] public enum FX { None = 0 }
    [Flags] public enum ShaderFlags { None = 0 }
    [Flags] public enum DrawTextFormat { None = 0, SingleLine = 0x20, NoClip = 0x100 }
    [Flags] public enum VertexFormats { None = 0, Position = 2, Normal = 0x10, PointSize = 0x20, Diffuse = 0x40, Texture1 = 0x100, Texture2 = 0x200 }
    public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Float4 = 3, Color = 4, Unused = 17 }
    public enum DeclarationMethod { Default = 0 }
    public enum DeclarationUsage { Position = 0, PointSize = 4, Normal = 3, TextureCoordinate = 5, Color = 10 }

    public struct ColorValue
    {
        public float Red { get; set; }
        public float Green { get; set; }
        public float Blue { get; set; }
        public float Alpha { get; set; }

        public ColorValue(float r, float g, float b, float a) { Red = r; Green = g; Blue = b; Alpha = a; }
        public ColorValue(float r, float g, float b) : this(r, g, b, 1f) { }
        // The int overloads take 0..255 channels.
        public ColorValue(int r, int g, int b, int a) : this(r / 255f, g / 255f, b / 255f, a / 255f) { }
        public ColorValue(int r, int g, int b) : this(r / 255f, g / 255f, b / 255f, 1f) { }

        public static ColorValue FromColor(Color color) => new ColorValue((int)color.R, color.G, color.B, color.A);

        public int ToArgb()
        {
            int Channel(float value) => (int)(Math.Max(0f, Math.Min(1f, value)) * 255f + 0.5f);
            return (Channel(Alpha) << 24) | (Channel(Red) << 16) | (Channel(Green) << 8) | Channel(Blue);
        }
    }

    public struct Material
    {
        public ColorValue AmbientColor { get; set; }
        public ColorValue DiffuseColor { get; set; }
        public ColorValue SpecularColor { get; set; }
        public float SpecularSharpness { get; set; }
    }

    public struct IntersectInformation
    {
        public float Dist, U, V;
    }

    public static class Geometry
    {
        // The ray hits either face; Dist is along rayDir, U and V are the weights of p1 and p2.
        public static bool IntersectTri(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 rayPos, Vector3 rayDir, out IntersectInformation intersectInformation)
        {
            intersectInformation = new IntersectInformation();
            Vector3 edge1 = p1 - p0, edge2 = p2 - p0;
            Vector3 p = Vector3.Cross(rayDir, edge2);
            float determinant = Vector3.Dot(edge1, p);
            if (Math.Abs(determinant) < 1e-10f) return false;
            float inverse = 1 / determinant;
            Vector3 t = rayPos - p0;
            float u = Vector3.Dot(t, p) * inverse;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(t, edge1);
            float v = Vector3.Dot(rayDir, q) * inverse;
            if (v < 0 || u + v > 1) return false;
            float dist = Vector3.Dot(edge2, q) * inverse;
            if (dist < 0) return false;
            intersectInformation = new IntersectInformation { Dist = dist, U = u, V = v };
            return true;
        }
    }

    public struct DisplayMode
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int RefreshRate { get; internal set; }
        public Format Format { get; internal set; }
    }

    // Both the collection and its own enumerator, as in Managed DirectX.
    public class DisplayModeCollection : IEnumerable, IEnumerator
    {
        readonly List<DisplayMode> modes = new List<DisplayMode>();
        int position = -1;

        internal DisplayModeCollection()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            int[,] common = { { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1280, 720 }, { 1280, 1024 }, { 1600, 900 }, { 1920, 1080 } };
            for (int i = 0; i < common.GetLength(0); i++)
                if (common[i, 0] < screen.Width && common[i, 1] <= screen.Height || common[i, 0] <= screen.Width && common[i, 1] < screen.Height)
                    modes.Add(new DisplayMode { Width = common[i, 0], Height = common[i, 1], RefreshRate = 60, Format = Format.X8R8G8B8 });
            // Every mode here reports 60 Hz and X8R8G8B8, the screen's own size included. Managed
            // DirectX lists the adapter's real modes with their own refresh rates and formats.
            modes.Add(new DisplayMode { Width = screen.Width, Height = screen.Height, RefreshRate = 60, Format = Format.X8R8G8B8 });
        }

        public int Count => modes.Count;
        public object Current => modes[position];
        public bool MoveNext() => ++position < modes.Count;
        public void Reset() { position = -1; }
        public IEnumerator GetEnumerator() => this;
    }

    public class AdapterInformation
    {
        public DisplayModeCollection SupportedDisplayModes => new DisplayModeCollection();
    }

    public class AdapterListCollection
    {
        public AdapterInformation Default { get; } = new AdapterInformation();
    }

    public struct DeviceCaps
    {
        public bool SupportsHardwareTransformAndLight { get; internal set; }
    }

    public struct Caps
    {
        public DeviceCaps DeviceCaps { get; internal set; }
        public int MaxAnisotropy { get; internal set; }
        public int MaxSimultaneousTextures { get; internal set; }
        public int MaxTextureWidth { get; internal set; }
        public int MaxTextureHeight { get; internal set; }
        public Version VertexShaderVersion { get; internal set; }
        public Version PixelShaderVersion { get; internal set; }
    }

    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();

        /// <summary>
        /// This returns the same caps whatever adapter and device type are asked for. Managed
        /// DirectX reports what the installed hardware supports.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) => new Caps
        {
            DeviceCaps = new DeviceCaps { SupportsHardwareTransformAndLight = true },
            MaxAnisotropy = 8, MaxSimultaneousTextures = 4, MaxTextureWidth = 1024, MaxTextureHeight = 1024,
            VertexShaderVersion = new Version(3, 0), PixelShaderVersion = new Version(3, 0)
        };
    }

    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public Format BackBufferFormat { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public int FullScreenRefreshRateInHz { get; set; }
        public SwapEffect SwapEffect { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
        public PresentInterval PresentationInterval { get; set; }
    }

    public class RenderStates
    {
        public Cull CullMode { get; set; }
        public bool Lighting { get; set; }
        public bool ZBufferEnable { get; set; }
    }

    public class Device : IDisposable
    {
        readonly Control renderWindow;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            this.renderWindow = renderWindow;
            PresentationParameters = presentationParameters[0];
            SetBackBufferToWindow();
            renderWindow.SizeChanged += OnWindowResize;
        }

        public event EventHandler DeviceReset;
        public event CancelEventHandler DeviceResizing;

        public PresentParameters PresentationParameters { get; }
        public RenderStates RenderState { get; } = new RenderStates();
        public VertexDeclaration VertexDeclaration { get; set; }
        public IndexBuffer Indices { get; set; }
        public bool Disposed { get; private set; }

        void SetBackBufferToWindow()
        {
            if (!PresentationParameters.Windowed) return;
            PresentationParameters.BackBufferWidth = renderWindow.ClientSize.Width;
            PresentationParameters.BackBufferHeight = renderWindow.ClientSize.Height;
        }

        // A windowed device follows its window: it is reset to the new client size unless the
        // DeviceResizing handler cancels. A minimised window (size 0) leaves it as it is.
        void OnWindowResize(object sender, EventArgs e)
        {
            if (Disposed || renderWindow.ClientSize.Width == 0 || renderWindow.ClientSize.Height == 0) return;
            CancelEventArgs resizing = new CancelEventArgs();
            DeviceResizing?.Invoke(this, resizing);
            if (resizing.Cancel) return;
            SetBackBufferToWindow();
            Reset(PresentationParameters);
        }

        /// <summary>
        /// In this stub, Reset only raises DeviceReset and ignores the parameters passed. In
        /// Managed DirectX, Reset rebuilds the device's back buffers with those parameters.
        /// </summary>
        public void Reset(params PresentParameters[] presentationParameters)
        {
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This never throws in this stub, so the device is never lost. Managed DirectX throws
        /// DeviceLostException or DeviceNotResetException here once the device has been lost.
        /// </summary>
        public void TestCooperativeLevel() { }
        public void Clear(ClearFlags flags, int color, float zdepth, int stencil) { }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) { }
        public void BeginScene() { }
        public void EndScene() { }
        public void Present() { }
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primCount) { }

        public void Dispose()
        {
            Disposed = true;
            renderWindow.SizeChanged -= OnWindowResize;
        }
    }

    public class Resource : IDisposable
    {
        public bool Disposed { get; private set; }
        public virtual void Dispose() { Disposed = true; }
    }

    public class BaseTexture : Resource { }

    public class Texture : BaseTexture
    {
        public Texture(int width, int height) { Width = width; Height = height; }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Only the bitmap's size is kept; its pixels, the usage and the pool are ignored. Managed
        /// DirectX copies the image into the new texture.
        /// </summary>
        public static Texture FromBitmap(Device device, Bitmap image, Usage usage, Pool pool) => new Texture(image.Width, image.Height);
    }

    public class CubeTexture : BaseTexture { }

    public struct ImageInformation
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public static class TextureLoader
    {
        public static Texture FromFile(Device device, string srcFile)
        {
            ImageInformation info = ImageInformationFromFile(srcFile);
            return new Texture(info.Width, info.Height);
        }

        public static CubeTexture FromCubeFile(Device device, string srcFile)
        {
            ImageInformationFromFile(srcFile);
            return new CubeTexture();
        }

        // Reads the size from the file: a DDS header, or any image System.Drawing can open.
        public static ImageInformation ImageInformationFromFile(string srcFile)
        {
            byte[] head = new byte[20];
            using (FileStream file = File.OpenRead(srcFile))
                file.Read(head, 0, head.Length);
            if (head[0] == 'D' && head[1] == 'D' && head[2] == 'S')
                return new ImageInformation { Height = BitConverter.ToInt32(head, 12), Width = BitConverter.ToInt32(head, 16) };
            using (Image image = Image.FromFile(srcFile))
                return new ImageInformation { Width = image.Width, Height = image.Height };
        }
    }

    public class EffectHandle
    {
        public string Name { get; }
        EffectHandle(string name) { Name = name; }
        public static implicit operator EffectHandle(string name) => new EffectHandle(name);
    }

    public class Macro { }
    public class Include { }
    public class EffectPool { }

    public class BaseEffect : Resource
    {
        // The values the game has handed to each shader parameter.
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        void Keep(EffectHandle parameter, object value) { Values[parameter.Name] = value; }

        public void SetValue(EffectHandle parameter, BaseTexture texture) => Keep(parameter, texture);
        public void SetValue(EffectHandle parameter, bool b) => Keep(parameter, b);
        public void SetValue(EffectHandle parameter, ColorValue color) => Keep(parameter, color);
        public void SetValue(EffectHandle parameter, float f) => Keep(parameter, f);
        public void SetValue(EffectHandle parameter, int n) => Keep(parameter, n);
        public void SetValue(EffectHandle parameter, Matrix matrix) => Keep(parameter, matrix);
        public void SetValue(EffectHandle parameter, Vector4 vector) => Keep(parameter, vector);
    }

    public class Effect : BaseEffect
    {
        public EffectHandle Technique { get; set; }

        /// <summary>
        /// The source is read but never compiled, so compilationErrors is always empty, even for a
        /// faulty effect. Managed DirectX compiles the file and reports its errors there.
        /// </summary>
        public static Effect FromFile(Device device, string sourceDataFile, Macro[] preprocessorDefines, Include includeFile, ShaderFlags flags, EffectPool pool, out string compilationErrors)
        {
            File.ReadAllText(sourceDataFile);
            compilationErrors = "";
            return new Effect();
        }

        /// <summary>
        /// This always reports one pass. Managed DirectX returns the number of passes in the
        /// current technique, which callers use to bound their BeginPass loop.
        /// </summary>
        public int Begin(FX flags) => 1;
        public void BeginPass(int pass) { }
        public void CommitChanges() { }
        public void EndPass() { }
        public void End() { }
    }

    public class GraphicsStream : Stream
    {
        readonly MemoryStream data;

        internal GraphicsStream(byte[] buffer, int offset)
        {
            data = new MemoryStream(buffer, true) { Position = offset };
        }

        // Writes the raw little-endian bytes of a boxed value (the game writes Int16 indices).
        public void Write(object value)
        {
            switch (value)
            {
                case short s: Write(BitConverter.GetBytes(s), 0, 2); break;
                case int i: Write(BitConverter.GetBytes(i), 0, 4); break;
                case float f: Write(BitConverter.GetBytes(f), 0, 4); break;
                default: throw new ArgumentException("Unsupported value type " + value.GetType());
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => data.Length;
        public override long Position { get => data.Position; set => data.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => data.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => data.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => data.Write(buffer, offset, count);
    }

    public class VertexBuffer : Resource
    {
        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
            Data = Array.CreateInstance(typeVertexType, numVerts);
        }

        // The vertices: Lock hands out this array, so what the game writes into it stays.
        public Array Data { get; }

        public Array Lock(int offsetToLock, LockFlags flags) => Data;
        public void Unlock() { }
    }

    public class IndexBuffer : Resource
    {
        public IndexBuffer(Type typeIndexType, int numberIndices, Device device, Usage usage, Pool pool)
        {
            Data = new byte[numberIndices * System.Runtime.InteropServices.Marshal.SizeOf(typeIndexType)];
        }

        public byte[] Data { get; }

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) => new GraphicsStream(Data, offsetToLock);
        public void Unlock() { }
    }

    public struct VertexElement
    {
        public short Stream, Offset;
        public DeclarationType DeclarationType;
        public DeclarationMethod DeclarationMethod;
        public DeclarationUsage DeclarationUsage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod, DeclarationUsage declUsage, byte usageIndex)
        {
            Stream = stream; Offset = offset; DeclarationType = declType; DeclarationMethod = declMethod; DeclarationUsage = declUsage; UsageIndex = usageIndex;
        }

        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(0xff, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
    }

    public class VertexDeclaration : IDisposable
    {
        public VertexDeclaration(Device device, VertexElement[] elements) { Elements = elements; }
        public VertexElement[] Elements { get; }
        public void Dispose() { }
    }

    public struct FontDescription { }

    public class Font : IDisposable
    {
        public Font(Device device, System.Drawing.Font font) { }
        public Font(Device device, FontDescription description) { }

        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; }

        /// <summary>
        /// Every DrawText overload draws nothing and returns 0 in this stub. The D3DX call draws
        /// the text and returns its height.
        /// </summary>
        public int DrawText(Sprite sprite, string text, int x, int y, Color color) => 0;
        public int DrawText(Sprite sprite, string text, int x, int y, int color) => 0;
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, Color color) => 0;
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, int color) => 0;
    }

    public class Sprite : IDisposable
    {
        public Sprite(Device device) { }
        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; }
    }
}
