/*
 * Draws the sun as a small textured quad placed on the unit sphere at a pitch and yaw direction
 * and turned to face along a given light vector. CreateVertexBuffer allocates dynamic buffers, and
 * SetYawPitch rebuilds the quad only after those buffers exist. UpdateEffect translates the quad
 * by the camera position, so the sun keeps a fixed direction however the camera moves.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace RollinCoaster
{
    public class Sun : GenericSceneObject
    {
        private float pitchAngle;
        private float yawAngle;
        /// <summary>
        /// Side length of the quad in the same units as the unit-length centre vector: π/15 ≈
        /// 0.209.
        /// </summary>
        private float dAng;

        public Vector3 colorMod;

        public Sun()
        {
            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;
            effectFilename = "suntech.fx";
            textureFilename = "groundsea/sun1.png";
            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            // Pitch π/2 starts the sun straight overhead, with its centre at (0,1,0).
            pitchAngle = FMath.PI / 2;
            yawAngle = 0;
            dAng = FMath.PI / 15;
            isVisible = true;

            colorMod = new Vector3(1, 1, 1);
        }

        public void SetYawPitch(float pitch, float yaw, Vector3 lightVec)
        {
            pitchAngle = pitch;
            yawAngle = yaw;

            // Before the buffer exists only the angles are stored; they take effect on the next
            // FillVertexBuffer call.
            if (vertexBuffer != null) FillVertexBuffer(lightVec);
        }

        public void FillVertexBuffer(Vector3 lightVec)
        {
            Vector3 pos1 = new Vector3(-dAng / 2, -dAng / 2, 0);
            Vector3 pos2 = new Vector3(-dAng / 2, dAng / 2, 0);
            Vector3 pos3 = new Vector3(dAng / 2, dAng / 2, 0);
            Vector3 pos4 = new Vector3(dAng / 2, -dAng / 2, 0);

            // Converts the angles to a unit direction, with pitch as elevation and yaw about the
            // vertical axis; pitch 0 and yaw 0 give (1,0,0).
            Vector3 center = new Vector3(FMath.Cos(pitchAngle) * FMath.Cos(yawAngle),
                                          FMath.Sin(pitchAngle),
                                          FMath.Cos(pitchAngle) * FMath.Sin(yawAngle));

            // Builds an orthonormal basis with Z along lightVec. lightVec must not be parallel to
            // FMath.Up(), or the cross product for X is zero.
            Vector3 Z = lightVec;
            Z.Normalize();
            Vector3 X = Vector3.Cross(FMath.Up(), Z);
            X.Normalize();
            Vector3 Y = Vector3.Cross(Z, X);
            Y.Normalize();

            // The rows are the basis vectors and the fourth row is the translation, so
            // TransformCoordinate maps the local corners into a plane perpendicular to lightVec
            // centred on center.
            Matrix L = new Matrix();
            L.M11 = X.X; L.M12 = X.Y; L.M13 = X.Z;
            L.M21 = Y.X; L.M22 = Y.Y; L.M23 = Y.Z;
            L.M31 = Z.X; L.M32 = Z.Y; L.M33 = Z.Z;

            L.M41 = center.X; L.M42 = center.Y; L.M43 = center.Z; L.M44 = 1;

            pos1 = Vector3.TransformCoordinate(pos1, L);
            pos2 = Vector3.TransformCoordinate(pos2, L);
            pos3 = Vector3.TransformCoordinate(pos3, L);
            pos4 = Vector3.TransformCoordinate(pos4, L);

            UserVertexFormats.PTvertex[] data = (UserVertexFormats.PTvertex[])vertexBuffer.Lock(0, 0);

            data[0].position = pos1;
            data[1].position = pos2;
            data[2].position = pos3;
            data[3].position = pos4;

            data[0].tex0 = new Vector2(0, 0);
            data[1].tex0 = new Vector2(0, 1);
            data[2].tex0 = new Vector2(1, 1);
            data[3].tex0 = new Vector2(1, 0);

            vertexBuffer.Unlock();

            GraphicsStream indexStream = indexBuffer.Lock(0, 0, 0);

            // Triangles (0,1,3) and (1,2,3) share the edge from vertex 1 to vertex 3 and cover the
            // square.
            indexStream.Write((short)0);
            indexStream.Write((short)1);
            indexStream.Write((short)3);

            indexStream.Write((short)1);
            indexStream.Write((short)2);
            indexStream.Write((short)3);

            indexBuffer.Unlock();
        }

        public void CreateVertexBuffer(Device device)
        {
            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            //proper disposal
            if (vertexBuffer != null) if (!vertexBuffer.Disposed) return;

            // Dynamic, write-only buffers in the default pool suit the repeated Lock and refill
            // done by FillVertexBuffer.
            vertexBuffer = new VertexBuffer(vertexType, vertexCount, device, 
                                        Usage.WriteOnly | Usage.Dynamic, vertexFormat, Pool.Default);
            CommonTasks.AddVB(vertexBuffer);

            indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, 0, Pool.Default);
            CommonTasks.AddIB(indexBuffer);
        }

        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            // Translating by the camera position keeps the quad at the same offset from the
            // viewer, so the sun behaves as if infinitely far away.
            effect.SetValue("WVP", Matrix.Translation(camera.pos) * camera.viewProj);
            effect.SetValue("tex0", texture);
            effect.SetValue("colorMod", FMath.Vector3To4Vec(light.sunColorMod));
        }


    }
}
