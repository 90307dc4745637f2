/*
 * Defines the vertex structures the game writes into vertex buffers, each paired with a
 * fixed-function format and an array of declaration elements. Sequential layout keeps the fields
 * in declared order, so each element's byte offset is the sum of the field sizes before it: 12 for
 * a Vector3, 8 for a Vector2 and 4 for a float or int. Every element array ends with
 * VertexDeclarationEnd, which tells a VertexDeclaration where the list stops.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// The vertex layouts of the game. Each struct gives its fixed-function format (FVF) and the
    /// vertex elements that its declaration is built from; the elements follow the field order.
    /// </summary>
    public static class UserVertexFormats
    {
        /// <summary>
        /// Every element reads stream 0 with the default method; offset is in bytes from the vertex
        /// start, and usageIndex tells apart two uses of one kind, such as texture coordinates 0
        /// and 1.
        /// </summary>
        static VertexElement Element(short offset, DeclarationType type, DeclarationUsage usage, byte usageIndex)
        {
            return new VertexElement(0, offset, type, DeclarationMethod.Default, usage, usageIndex);
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Position
        {
            /// <summary>
            /// Position only, 12 bytes a vertex.
            /// </summary>
            public Vector3 position;

            public static readonly VertexFormats FVF = VertexFormats.Position;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                VertexElement.VertexDeclarationEnd };
        }

        // A position on the ground plane (world X, Z); the shader supplies the height.
        [StructLayout(LayoutKind.Sequential)]
        public struct Position2
        {
            /// <summary>
            /// 8 bytes a vertex, read by the declaration as a two-float position.
            /// </summary>
            public Vector2 position;

            public static readonly VertexFormats FVF = VertexFormats.Texture1;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float2, DeclarationUsage.Position, 0),
                VertexElement.VertexDeclarationEnd };
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PTvertex
        {
            /// <summary>
            /// 20 bytes a vertex: position at byte 0 and texture coordinates at byte 12.
            /// </summary>
            public Vector3 position;
            public Vector2 tex0;

            public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Texture1;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float2, DeclarationUsage.TextureCoordinate, 0),
                VertexElement.VertexDeclarationEnd };
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PNTvertex
        {
            /// <summary>
            /// 32 bytes a vertex: position at 0, normal at 12 and texture coordinates at 24;
            /// SubGrid casts its locked buffers to this type, so grid tiles use this layout.
            /// </summary>
            public Vector3 position;
            public Vector3 normal;
            public Vector2 tex0;

            public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float3, DeclarationUsage.Normal, 0),
                Element(24, DeclarationType.Float2, DeclarationUsage.TextureCoordinate, 0),
                VertexElement.VertexDeclarationEnd };
        }

        // mixing blends the track material with the ice material; it is the second texture coordinate.
        [StructLayout(LayoutKind.Sequential)]
        public struct PNTMvertex
        {
            public Vector3 position;
            public Vector3 normal;
            public Vector2 tex0;
            /// <summary>
            /// The extra float sits at byte 32, after tex0's 8 bytes, giving 36 bytes a vertex; the
            /// FVF asks for two texture coordinate sets to match.
            /// </summary>
            public float mixing;

            public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture2;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float3, DeclarationUsage.Normal, 0),
                Element(24, DeclarationType.Float2, DeclarationUsage.TextureCoordinate, 0),
                Element(32, DeclarationType.Float1, DeclarationUsage.TextureCoordinate, 1),
                VertexElement.VertexDeclarationEnd };
        }

        // A point sprite that the shader moves from its start position and velocity by its age.
        [StructLayout(LayoutKind.Sequential)]
        public struct ParticleVertex
        {
            /// <summary>
            /// The start position and velocity travel in the Position and Normal slots,
            /// creationTime and lifeTime in texture coordinates 0 and 1, and the size in the
            /// point-size slot; 36 bytes a vertex.
            /// </summary>
            public Vector3 initialPositionLocal;
            public Vector3 initialVelocity;
            public float creationTime;
            public float lifeTime;
            public float particleSize;

            public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.PointSize | VertexFormats.Texture2;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float3, DeclarationUsage.Normal, 0),
                Element(24, DeclarationType.Float1, DeclarationUsage.TextureCoordinate, 0),
                Element(28, DeclarationType.Float1, DeclarationUsage.TextureCoordinate, 1),
                Element(32, DeclarationType.Float1, DeclarationUsage.PointSize, 0),
                VertexElement.VertexDeclarationEnd };
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ParticleVertex2
        {
            public Vector3 initialPositionLocal;
            public Vector3 initialVelocity;
            public float creationTime;
            public float lifeTime;
            public float particleSize;
            /// <summary>
            /// The same fields as ParticleVertex plus a packed 32-bit colour at byte 36, read as a
            /// Color element; 40 bytes a vertex.
            /// </summary>
            public int color;

            /// <summary>
            /// ParticleVertex's format with the diffuse colour added, in step with the extra field.
            /// </summary>
            public static readonly VertexFormats FVF = ParticleVertex.FVF | VertexFormats.Diffuse;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float3, DeclarationUsage.Normal, 0),
                Element(24, DeclarationType.Float1, DeclarationUsage.TextureCoordinate, 0),
                Element(28, DeclarationType.Float1, DeclarationUsage.TextureCoordinate, 1),
                Element(32, DeclarationType.Float1, DeclarationUsage.PointSize, 0),
                Element(36, DeclarationType.Color, DeclarationUsage.Color, 0),
                VertexElement.VertexDeclarationEnd };
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ParticleVertexStars
        {
            /// <summary>
            /// Position and point size only, 16 bytes a vertex.
            /// </summary>
            public Vector3 position;
            public float size;

            public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.PointSize;
            public static readonly VertexElement[] elements = {
                Element(0, DeclarationType.Float3, DeclarationUsage.Position, 0),
                Element(12, DeclarationType.Float1, DeclarationUsage.PointSize, 0),
                VertexElement.VertexDeclarationEnd };
        }
    }
}
