/*
 * Holds an axis-aligned box as max, min and center corners, grown point by point, carried into
 * world space by rotation, scale and translation matrices, and queried for containment and edge
 * distance. The empty constructor sets the corners so that the first CheckForMaxMin call makes
 * both equal to that point. The TransformBox overloads either move this box in place or overwrite
 * it from a separate local-space box. The queries read minPt and maxPt directly, so they see
 * whatever the last grow or transform left there.
 */
using System;
using Microsoft.DirectX;

namespace RollinCoaster
{
    public class AxisAlignedBoundingBox
    {
        public Vector3 maxPt, minPt, centerPt;
        
        /// <summary>
        /// Stores the three corners as given, with no check that minPt is below maxPt.
        /// </summary>
        public AxisAlignedBoundingBox(Vector3 maxPt, Vector3 minPt, Vector3 centerPt)
        {
            this.maxPt = maxPt;
            this.minPt = minPt;
            this.centerPt = centerPt;
        }

        public AxisAlignedBoundingBox(Vector3 maxPt, Vector3 minPt) 
            : this(maxPt, minPt, new Vector3(0,0,0)) 
        {
            // Example: max (4,2,6) and min (0,0,2) give center (2,1,4).
            this.centerPt = 0.5f * (maxPt + minPt);
        }

        public AxisAlignedBoundingBox()
        {
            // Inverted extremes make every coordinate of the first point both a new max and a new
            // min; the center is 0 because float.MinValue is the negation of float.MaxValue.
            this.maxPt = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            this.minPt = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            this.centerPt = 0.5f * (maxPt + minPt);
        }

        public void CheckForMaxMin(Vector3 point)
        {
            if (point.X > maxPt.X) maxPt.X = point.X;
            if (point.X < minPt.X) minPt.X = point.X;
            if (point.Y > maxPt.Y) maxPt.Y = point.Y;
            if (point.Y < minPt.Y) minPt.Y = point.Y;
            if (point.Z > maxPt.Z) maxPt.Z = point.Z;
            if (point.Z < minPt.Z) minPt.Z = point.Z;
            // The center is recomputed on every call so it always matches the current corners.
            this.centerPt = 0.5f * (maxPt + minPt);
        }

        public void TransformBox(float yRotation, Vector3 scale, Vector3 translation)
        {
            // Managed DirectX multiplies row vectors, so the point is rotated about Y first, then
            // scaled, then translated.
            Matrix Transf = Matrix.RotationY(yRotation) * Matrix.Scaling(scale) * Matrix.Translation(translation);
            this.minPt = Vector3.TransformCoordinate(this.minPt, Transf);
            this.maxPt = Vector3.TransformCoordinate(this.maxPt, Transf);
            this.centerPt = Vector3.TransformCoordinate(this.centerPt, Transf);
        }

        public void TransformBox(AxisAlignedBoundingBox AABBlocalSpace, Vector3 heading, Vector3 position){
            // heading.X is used as yaw, heading.Y as pitch and heading.Z as roll; the source box
            // is only read, so one local box can feed many world boxes.
            Matrix Transf = Matrix.RotationYawPitchRoll(heading.X,heading.Y,heading.Z) * Matrix.Translation(position);
            this.minPt = Vector3.TransformCoordinate(AABBlocalSpace.minPt, Transf);
            this.maxPt = Vector3.TransformCoordinate(AABBlocalSpace.maxPt, Transf);
            this.centerPt = Vector3.TransformCoordinate(AABBlocalSpace.centerPt, Transf);
        }
        public void TransformBox(float factor, AxisAlignedBoundingBox AABBlocalSpace, Vector3 heading, Vector3 position){
            Matrix Transf = Matrix.RotationYawPitchRoll(heading.X,heading.Y,heading.Z) * Matrix.Translation(position);
            // The local corners are multiplied by factor before rotation and translation, which
            // scales about the local origin.
            this.minPt = Vector3.TransformCoordinate(AABBlocalSpace.minPt*factor, Transf);
            this.maxPt = Vector3.TransformCoordinate(AABBlocalSpace.maxPt*factor, Transf);
            this.centerPt = Vector3.TransformCoordinate(AABBlocalSpace.centerPt*factor, Transf);
        }

        public bool IsWithinBox(float x,float z)
        {
            bool result = false;
            // Tests only X and Z with inclusive edges. Example: min (0,_,0), max (10,_,10) gives
            // true for (10,5) and false for (10.1,5).
            if (x >= minPt.X & z >= minPt.Z & x <= maxPt.X & z <= maxPt.Z) result = true;
            return result;
        }

        public bool IsWithinBox(Vector3 pos, float dpos){
            bool result = false;
            // The box is grown by dpos on every side of all three axes; a negative dpos shrinks
            // it.
            if (pos.X <= this.maxPt.X + dpos && pos.X >= this.minPt.X - dpos &&
                pos.Y <= this.maxPt.Y + dpos && pos.Y >= this.minPt.Y - dpos &&
                pos.Z <= this.maxPt.Z + dpos && pos.Z >= this.minPt.Z - dpos )
            {
                result = true;
            }
            return result;
        }

        public float DistanceFromBorder(float x, float z)
        {
            // Returns the smallest distance from x to either X edge line and from z to either Z
            // edge line. Example: box 0..10 on both axes with x=2, z=7 gives 2, 8, 7 and 3, so 2.
            float distance = Math.Abs(x - minPt.X);
            float tmp = Math.Abs(maxPt.X - x);
            if (tmp < distance) distance = tmp;
            tmp = Math.Abs(z - minPt.Z);
            if (tmp < distance) distance = tmp;
            tmp = Math.Abs(maxPt.Z - z);
            if (tmp < distance) distance = tmp;
            return distance;
        }
    }
}
