using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System.Windows.Forms;
using Microsoft.DirectX;

namespace RollinCoaster
{
    /// <summary>
    /// One terrain tile; its geometry and drawing come from GenericSceneObject.
    /// </summary>
    public class GroundSegment : GenericSceneObject
    {
        public int subSegmentLevel = 0;
        /// <summary>
        /// Full 16-bit range per sample.
        /// </summary>
        public ushort[,] height;        // full range is 0 to 65535
        /// <summary>
        /// Vertex grid dimensions for this subsegment.
        /// </summary>
        public int xVBsize = 0;         // Division of the vertex buffer drawing domain; changes from subsegment to subsegment
        public int zVBsize = 0;
        public float sizeY;
        public float sizeX;
        public float sizeZ;
        public float posX = 0;
        public float posZ = 0;
    }
}
