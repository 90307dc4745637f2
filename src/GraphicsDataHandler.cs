/*
 * Loads a mesh from a text file made of comma-separated blocks, each closed by a line starting
 * with "};". The blocks hold, in a fixed order, vertex positions, normals, texture coordinates,
 * indices and material indices. LoadFromFile drives one StreamReader through readFloatArray and
 * readIntArray and skips a fixed number of header lines before each block, so the file must follow
 * exactly this order and layout. The values are then split into per-vertex arrays, a short index
 * array and counts, and the material and texture arrays are sized from the largest material index.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class GraphicsDataHandler{
        /// <summary>
        /// material and texture are sized together in LoadFromFile, which leaves their entries at
        /// default values.
        /// </summary>
        public Material[] material;
        public Texture[] texture;
        public Vector3[] vPosition;
        public Vector3[] vNormal;
        public Vector2[] vTex;
        public short[] vIndex;
        /// <summary>
        /// The material indices exactly as read from the file, with no range check.
        /// </summary>
        public int[] materialIndices;

        public int vertexCount, triangleCount, indicesCount;


        /// <summary>
        /// Reads comma-separated floats up to the line that starts with "};". The last piece of
        /// each line is dropped, so every value must end with a comma. The buffer starts at 10000
        /// values and grows when full, and the file must contain the "};" line before it ends.
        /// </summary>
        public float[] readFloatArray(StreamReader sr,
            int numLinesToSkipFirst){


            char[] splitChars = new char[1];
            splitChars[0]=',';


            // A fixed "." decimal separator makes parsing independent of the current culture, so
            // "1.5" reads as 1.5 even where the system uses a comma.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";



            const int bufferLimit = 10000;
            float[] bufferArray = new float[bufferLimit];

            // Skipped lines are read and discarded without any check of their content.
            for (int n = 0; n < numLinesToSkipFirst; n++){
                string line = sr.ReadLine();
            }//for n

            int bufferCount = 0;

            string str = sr.ReadLine();

            while (!str.StartsWith("};")){

                string[] parts = str.Split(splitChars);
                // Example: the line "1.0, 2.5, 3.0," splits into four parts, the last one empty,
                // and three values are parsed. A value with no trailing comma is lost.
                for (int j = 0; j < parts.Length-1; j++){
                    string part = parts[j].Trim();
                    double value=Convert.ToDouble(part,nfi);
                    // Doubling keeps appends cheap: 10000 slots grow to 20000, then to 40000.
                    if (bufferCount == bufferArray.Length) Array.Resize(ref bufferArray, bufferCount * 2);
                    bufferArray[bufferCount++] = (float)value;
                }//for j
                str = sr.ReadLine();
            }//while(!str.StartsWith("};"))


            // Only the filled part is copied, so the result length equals the number of values
            // read.
            float[] returnValue = new float[bufferCount];
            for (int i = 0; i < bufferCount; i++){
                returnValue[i] = bufferArray[i];
            }//for


            return returnValue;

        }//readFloatArray(...)



        /// <summary>
        /// Works like readFloatArray, but for integers and without the culture override or Trim.
        /// Convert.ToInt32 accepts surrounding whitespace, and an empty or non-numeric piece other
        /// than the last throws FormatException.
        /// </summary>
        public int[] readIntArray(StreamReader sr,
            int numLinesToSkipFirst){

            char[] splitChars = new char[1];
            splitChars[0]=',';


            const int bufferLimit = 10000;
            int[] bufferArray = new int[bufferLimit];

            for (int n = 0; n < numLinesToSkipFirst; n++){
                string line = sr.ReadLine();
            }//for n

            int bufferCount = 0;

            string str = sr.ReadLine();

            while (!str.StartsWith("};")){

                string[] parts = str.Split(splitChars);
                for (int j = 0; j < parts.Length-1; j++){
                    if (bufferCount == bufferArray.Length) Array.Resize(ref bufferArray, bufferCount * 2);
                    bufferArray[bufferCount++] = Convert.ToInt32(parts[j]);
                }//for j
                str = sr.ReadLine();
            }//while(!str.StartsWith("};"))


            int[] returnValue = new int[bufferCount];
            for (int i = 0; i < bufferCount; i++){
                returnValue[i] = bufferArray[i];
            }//for


            return returnValue;

        }//readIntArray(...)




        public void LoadFromFile(string filename){




            using(StreamReader sr = new StreamReader(filename)){


               
                //read Vertices--------------------------------------------------------------------
                float[] vertexCoords = readFloatArray(sr, 8);
                // Eight header lines come before the vertex block and two before each later block.
                // Each vertex takes three floats, and a value count not divisible by 3 drops the
                // remainder.
                vertexCount = vertexCoords.Length / 3;

                //read Normals--------------------------------------------------------------------
                float[] normalArray = readFloatArray(sr, 2);


                //read Texture-Coordinates--------------------------------------------------------------------
                float[] texCoords = readFloatArray(sr, 2);


                //read indices--------------------------------------------------------------------
                int[] indices = readIntArray(sr, 2);
                indicesCount = indices.Length;
                // triangleCount assumes three indices per triangle.
                triangleCount = indicesCount / 3;


                //read material indices--------------------------------------------------------------------
                int[] materialArray = readIntArray(sr, 2);
                materialIndices = materialArray;


                // The material count is the largest material index plus one, at least 1. Example:
                // indices {0,2,1} give 3 slots.
                int materialCount = 0;
                for (int i = 0; i < materialArray.Length; i++){
                    if (materialArray[i] >= materialCount){
                        materialCount = materialArray[i] + 1;
                    }
                }
                if (materialCount < 1) materialCount = 1;
                material = new Material[materialCount];
                texture = new Texture[materialCount];

                

                // normalArray needs at least 3 values per vertex and texCoords at least 2,
                // otherwise this loop throws IndexOutOfRangeException.
                vPosition = new Vector3[vertexCount];
                vNormal = new Vector3[vertexCount];
                vTex = new Vector2[vertexCount];
                vIndex = new short[indicesCount];
                for (int i = 0; i < vertexCount; i++){
                    vPosition[i] = new Vector3(vertexCoords[i*3],vertexCoords[i*3+1],vertexCoords[i*3+2]);
                    vNormal[i] = new Vector3(normalArray[i*3],
                        normalArray[i*3+1],normalArray[i*3+2]);
                    vTex[i] = new Vector2(texCoords[i*2], texCoords[i*2+1]);
                }
                for (int i = 0; i < indicesCount; i++){
                    // The cast to short holds indices up to 32767; in the default unchecked
                    // context, larger values wrap to negative numbers.
                    vIndex[i] = (short)indices[i];
                }





            }//using sr


        }//LoadFromFile(string filename)
    



    
    

    }//class GraphicsDataHandler

}
