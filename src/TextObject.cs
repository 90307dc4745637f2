/*
 * Lays out text strings as rows of textured quads cut from a font atlas and feeds them to a shader
 * for drawing. InitFont fills the static lookup tables: fontIndexData maps each character to a
 * (column, row) cell, and fontTexData holds four UV corners per cell. The constructor picks its
 * atlas and normal-map textures from the static fontType, so InitFont is called before objects are
 * created. InitText then turns a string into quads, FillVertexBuffer copies them into the device
 * buffers, and ResetDeviceScript refills every registered object. DrawText sets position, colour
 * and size, pushes them and a time-rotating light direction to the effect, and draws.
 */
namespace RollinCoaster {
    using System;
	using System.Windows.Forms;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Resources;
	using System.IO;
	public class TextObject : GenericSceneObject {
		/// <summary>
		/// Values start at 1, so an unset fontType (0) matches no case in InitFont or in the
		/// constructor's texture switch.
		/// </summary>
		public enum FontType {
			futurelook = 1,
            strict,
            glansig
		}
        /// <summary>
        /// Shared by every instance and sent as sLight and dLight by both UpdateEffect overloads.
        /// </summary>
        public static ColorValue specularColor = new ColorValue(1, 0.95f, 0.9f);
        public static ColorValue diffuseColor = new ColorValue(0.9f, 0.9f, 0.9f);
        
        /// <summary>
        /// Set by AllocateText; ResetDeviceScript refills only objects where this is true, because
        /// pos, tex and ind are null until then.
        /// </summary>
        public bool isTextAllocated = false;
        public enum AdjustPos { left, center, right };
		public AdjustPos adjustPos;
		public string textString;
        /// <summary>
        /// Grown by one entry in each constructor call and walked by ResetDeviceScript.
        /// </summary>
        public static TextObject[] allTextObjects;
		/// <summary>
		/// lineMaxLen and nLines bound the scan in FindLetter and are set by each InitFont branch.
		/// </summary>
		public static int lineMaxLen;
		public static int nLines;
		/// <summary>
		/// Indexed [column, row, corner]; for the two built-in tables, corners 0..3 are left-top,
		/// right-top, left-bottom and right-bottom in UV space, matching the quad vertex order in
		/// InitText.
		/// </summary>
		private static Vector2[,,] fontTexData;
		/// <summary>
		/// Laid out as [column, row]; cells past the end of a shorter row keep the default '\0'.
		/// </summary>
		private static char[,] fontIndexData; // indices used by FindLetter
		public static FontType fontType;

		//vertex-data of text
		public float maxNumChars;
		public float numChars;
		/// <summary>
		/// Four vertices per character in pos and tex, and six indices per character in ind, sized
		/// by AllocateText.
		/// </summary>
		Vector2[] pos;
        Vector2[] tex;
        short[] ind;

        /// <summary>
        /// Sent as colorMod; the five-argument UpdateEffect overwrites its Alpha on every call.
        /// </summary>
        public ColorValue color;

		// text transformation
		public float offsetX, offsetY;
		/// <summary>
		/// Height of the text; sizeX derives the matching width from it.
		/// </summary>
		public float size;

        public static System.Drawing.Color stdColBlack = CommonTasks.ColorFromRGBA(0, 0, 0, 255);
        public static System.Drawing.Color stdColRed = CommonTasks.ColorFromRGBA(255, 0, 0, 255);
        public static System.Drawing.Color stdCol = CommonTasks.ColorFromRGBA(255, 255, 255, 255);

		/// <summary>
		/// The setter replaces stdCol with grey (200, 200, 200) at the given alpha, so after any
		/// set stdCol is no longer white.
		/// </summary>
		public static int AlphaValue {
			get {
				return stdCol.A;
			}
			set {
				stdCol = CommonTasks.ColorFromRGBA(200, 200, 200, value);
            }
		}

        /// <summary>
        /// Scales every glyph advance in InitText. InitFont sets it to 1 only for glansig; the
        /// other branches leave whatever value it already has.
        /// </summary>
        public static float compressFactor = 0.8f;

        /// <summary>
        /// Rebuilds all static font tables for the chosen font. Existing objects keep their arrays,
        /// but any later InitText uses the new tables.
        /// </summary>
        public static void InitFont(FontType font) {
            fontType = font;
            int[] lineTops;
            int[,] letterLefts;
            string[] lines;
            switch (font) {
                case FontType.futurelook: {
                    // Four rows: upper case, lower case, digits and signs, with 26 columns each.
                    fontIndexData = new char[26, 4];
                    string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    string lower = "abcdefghijklmnopqrstuvwxyz";
                    string digits = "0123456789";
                    string signs = ".,+-?()&#!:<>";
                    for (int p = 0; p < upper.Length; p++)
                        fontIndexData[p, 0] = upper[p];
                    for (int p = 0; p < lower.Length; p++)
                        fontIndexData[p, 1] = lower[p];
                    for (int p = 0; p < digits.Length; p++)
                        fontIndexData[p, 2] = digits[p];
                    for (int p = 0; p < signs.Length; p++)
                        fontIndexData[p, 3] = signs[p];
                    lineMaxLen = 26;
                    nLines = 4;

                    // 28 columns, so that w + 1 (up to 26) is still a valid index when reading
                    // right edges.
                    fontTexData = new Vector2[28, 4, 4];
                    // Row tops on a 0..100 scale, so row x spans v = lineTops[x]/100 to
                    // lineTops[x+1]/100; for example, digits run from 0.53 to 0.75.
                    lineTops = new int[] { 0, 25, 53, 75, 100 };
                    letterLefts = new int[28, 4];
                    // Unlisted cells default to the right edge of the 512-pixel atlas, so they get
                    // zero-width UVs (u = 1 to 1).
                    for (int s = 0; s < 28; s++)
                        for (int t = 0; t < 4; t++)
                            letterLefts[s, t] = 512;

                    // Pixel left edges per row. Each row has one more entry than it has
                    // characters, so the last glyph also gets a right edge.
                    int[][] lefts = new int[][] {
                        new int[] { 0, 23, 44, 63, 85, 103, 122, 143, 164, 169, 178, 196, 215, 243, 263, 284, 305, 326, 346, 364, 382, 403, 424, 453, 473, 492, 512 },
                        new int[] { 0, 20, 39, 58, 76, 95, 105, 123, 141, 146, 154, 169, 175, 199, 218, 236, 254, 272, 282, 299, 311, 329, 347, 373, 391, 411, 427 },
                        new int[] { 0, 22, 27, 48, 69, 91, 112, 134, 155, 176, 197 },
                        new int[] { 0, 5, 8, 29, 41, 56, 63, 69, 91, 110, 115, 119, 132, 146 }
                    };
                    for (int line = 0; line < lefts.Length; line++)
                        for (int letter = 0; letter < lefts[line].Length; letter++)
                            letterLefts[letter, line] = lefts[line][letter];

                    // Example: 'B' is column 1, row 0, so u runs from 23/512 ≈ 0.045 to 44/512 ≈
                    // 0.086 and v from 0 to 0.25.
                    for (int w = 0; w < 26; w++) {
                        for (int x = 0; x < 4; x++) {
                            fontTexData[w, x, 0] = new Vector2(letterLefts[w, x] / 512f, lineTops[x] / 100f);
                            fontTexData[w, x, 1] = new Vector2(letterLefts[w + 1, x] / 512f, lineTops[x] / 100f);
                            fontTexData[w, x, 2] = new Vector2(letterLefts[w, x] / 512f, lineTops[x + 1] / 100f);
                            fontTexData[w, x, 3] = new Vector2(letterLefts[w + 1, x] / 512f, lineTops[x + 1] / 100f);
                        }
                    }
                    break;
                }
                // Seven rows of unequal length; lineMaxLen becomes the longest row, which has 15
                // characters.
                case FontType.strict: {
                    lines = new string[] {
                        "ABCDEFGHIJKLM",
                        "NOPQRSTUVWXY",
                        "Zabcdefghijklmn",
                        "opqrstuvwxyz01",
                        "23456789!\"#%",
                        "&/()=?+-.,;:<>*",
                        "@${[]}´\\~_§¤|"
                    };
                    lineMaxLen = 0;
                    nLines = lines.Length;
                    for (int z = 0; z < lines.Length; z++) {
                        if (lines[z].Length > lineMaxLen)
                            lineMaxLen = lines[z].Length;
                    }
                    fontIndexData = new char[lineMaxLen, lines.Length];
                    for (int z = 0; z < lines.Length; z++) {
                        string line = lines[z];
                        for (int p = 0; p < line.Length; p++)
                            fontIndexData[p, z] = line[p];
                    }

                    fontTexData = new Vector2[lineMaxLen + 1, lines.Length, 4];
                    // Pixel tops in a 512-pixel atlas, 73 pixels per row, divided by 512 for v.
                    lineTops = new int[] { 0, 73, 146, 219, 292, 365, 438, 511 };
                    letterLefts = new int[lineMaxLen + 1, lines.Length];
                    for (int s = 0; s < lineMaxLen + 1; s++)
                        for (int t = 0; t < lines.Length; t++)
                            letterLefts[s, t] = 512;

                    // As in futurelook, each row lists one more left edge than it has characters.
                    int[][] lefts = new int[][] {
                        new int[] { 0, 41, 81, 124, 165, 201, 237, 278, 321, 344, 384, 423, 458, 507 },
                        new int[] { 0, 42, 84, 124, 168, 209, 248, 286, 326, 366, 421, 460, 503 },
                        new int[] { 0, 35, 71, 111, 147, 183, 219, 248, 286, 324, 341, 368, 404, 427, 480, 512 },
                        new int[] { 0, 36, 73, 112, 146, 180, 211, 246, 282, 331, 365, 403, 437, 477, 503 },
                        new int[] { 0, 38, 78, 121, 162, 201, 242, 284, 324, 348, 378, 427, 481 },
                        new int[] { 0, 39, 81, 112, 142, 183, 222, 264, 296, 317, 339, 361, 382, 417, 451, 488 },
                        new int[] { 0, 48, 87, 125, 153, 183, 220, 255, 297, 337, 378, 420, 469, 497 }
                    };
                    for (int line = 0; line < lefts.Length; line++)
                        for (int letter = 0; letter < lefts[line].Length; letter++)
                            letterLefts[letter, line] = lefts[line][letter];

                    // Column w's left edge moves left by 6·w pixels and its right edge by 6·w + 6.
                    // Example: 'B' (w = 1) spans (41−6)/512 to (81−6−6)/512, which is 35/512 to
                    // 69/512, 34 pixels wide instead of 40.
                    float shift = 6f;
                    for (int w = 0; w < lineMaxLen; w++) {
                        for (int x = 0; x < lines.Length; x++) {
                            fontTexData[w, x, 0] = new Vector2((letterLefts[w, x] - shift * w) / 512f, lineTops[x] / 512f);
                            fontTexData[w, x, 1] = new Vector2((letterLefts[w + 1, x] - shift * w - 6f) / 512f, lineTops[x] / 512f);
                            fontTexData[w, x, 2] = new Vector2((letterLefts[w, x] - shift * w) / 512f, lineTops[x + 1] / 512f);
                            fontTexData[w, x, 3] = new Vector2((letterLefts[w + 1, x] - shift * w - 6f) / 512f, lineTops[x + 1] / 512f);
                        }
                    }
                    break;
                }
                // Reads glyphs from a data file into a single row. The first line is discarded.
                // After that, each glyph is a line whose first character is the glyph, followed by
                // four "x,y" lines giving corners 0..3 in a 1024-pixel atlas.
                case FontType.glansig: {
                    compressFactor = 1f;
                    lines = new string[1];
                    // Fixed capacity of 1000 glyphs for the parsed data.
                    string[] letters = new string[1000];
                    int[,] texX = new int[1000, 4];
                    int[,] texY = new int[1000, 4];
                    int numLetters = 0;
                    using (StreamReader reader = new StreamReader(GameSetup.executablePath + "/" + GameSetup.texturePath + "/font/glansigData.dat")) {
                        string line = reader.ReadLine();
                        numLetters = 0;
                        while ((line = reader.ReadLine()) != null) {
                            letters[numLetters] = line[0].ToString();
                            for (int corner = 0; corner < 4; corner++) {
                                line = reader.ReadLine();
                                // A split count of 2 means only the first comma separates x from
                                // y; int.Parse throws on non-numeric text.
                                string[] parts = line.Split(new char[] { ',' }, 2);
                                texX[numLetters, corner] = int.Parse(parts[0]);
                                texY[numLetters, corner] = int.Parse(parts[1]);
                            }
                            numLetters++;
                        }
                    }
                    lines[0] = "";
                    // Every glyph goes into row 0, so nLines is 1 and lineMaxLen equals the glyph
                    // count.
                    fontIndexData = new char[numLetters, 1];
                    for (int p = 0; p < numLetters; p++) {
                        lines[0] = lines[0] + letters[p];
                        fontIndexData[p, 0] = letters[p][0];
                    }
                    lineMaxLen = numLetters;
                    nLines = lines.Length;

                    fontTexData = new Vector2[lineMaxLen + 1, lines.Length, 4];
                    for (int w = 0; w < lineMaxLen; w++) {
                        for (int x = 0; x < lines.Length; x++) {
                            // Pixel corners become UVs by dividing by 1024; for example, (512,
                            // 256) becomes (0.5, 0.25).
                            fontTexData[w, x, 0] = new Vector2(texX[w, 0] / 1024f, texY[w, 0] / 1024f);
                            fontTexData[w, x, 1] = new Vector2(texX[w, 1] / 1024f, texY[w, 1] / 1024f);
                            fontTexData[w, x, 2] = new Vector2(texX[w, 2] / 1024f, texY[w, 2] / 1024f);
                            fontTexData[w, x, 3] = new Vector2(texX[w, 3] / 1024f, texY[w, 3] / 1024f);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Appends itself to allTextObjects by copying into an array one slot longer. Texture
        /// choice uses fontType at construction time, so a later InitFont does not change this
        /// object's files.
        /// </summary>
        public TextObject() {
            if (allTextObjects == null)
                allTextObjects = new TextObject[0];
            TextObject[] allTextObjectsNew = new TextObject[allTextObjects.Length + 1];
            for (int i = 0; i < allTextObjects.Length; i++) {
                allTextObjectsNew[i] = allTextObjects[i];
            }
            allTextObjectsNew[allTextObjects.Length] = this;
            allTextObjects = allTextObjectsNew;
            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;
            effectFilename = "fonttech.fx";
            // Slot 0 is the glyph atlas and slot 1 its normal map, bound as tex0 and normalMap in
            // UpdateEffect.
            textureFilenames = new string[2];
            textures = new Microsoft.DirectX.Direct3D.Texture[2];
            switch (fontType) {
                case FontType.futurelook:
                    textureFilenames[0] = @"font/neuropol.png";
                    textureFilenames[1] = @"font/neuropolNM.png";
                    break;
                case FontType.strict:
                    textureFilenames[0] = @"font/agency.png";
                    textureFilenames[1] = @"font/agencyNM.png";
                    break;
                case FontType.glansig:
                    textureFilenames[0] = @"font/glansig.png";
                    textureFilenames[1] = @"font/glansigNM.png";
                    break;
            }

            material = new Material();
            material.AmbientColor = new ColorValue(1F, 1F, 1F);
            material.DiffuseColor = new ColorValue(1F, 1F, 1F);
            material.SpecularColor = new ColorValue(1F, 1F, 1F);
            material.SpecularSharpness = 16.0F;
            isVisible = true;

        }

        /// <summary>
        /// Width of the laid-out text in units of glyph height, set by InitText to the total
        /// advance.
        /// </summary>
        public float aspect = 1f;
        /// <summary>
        /// Example: size 0.1, aspect 5 and GameSetup.aspect 4/3 give 0.1·5/1.333 = 0.375; the
        /// setter applies the inverse.
        /// </summary>
        public float sizeX {
            get { return size * this.aspect / GameSetup.aspect; }
            set { size = value / this.aspect * GameSetup.aspect; }
        }
        public float sizeY {
            get { return size; }
            set { size = value; }
        }
        /// <summary>
        /// Offset that centres the text in a 0..1 range; for example, sizeX 0.375 gives 0.3125.
        /// </summary>
        public float posXCenter {
            get { return (1 - sizeX) / 2f; }
        }
        public float posYCenter {
            get {return (1 - sizeY) / 2f;}
        }

        /// <summary>
        /// Replaces the CPU-side arrays and counts without touching device buffers. For example, 10
        /// characters give 40 vertices, 20 triangles and 60 indices.
        /// </summary>
        public void AllocateText(int numChars) {
            isTextAllocated = true;
            maxNumChars = numChars;
			vertexCount = numChars * 4;
			triangleCount = numChars * 2;
			indicesCount = numChars * 2 * 3;
            pos = new Microsoft.DirectX.Vector2[vertexCount];
            tex = new Microsoft.DirectX.Vector2[vertexCount];
            ind = new short[indicesCount];
        }

        /// <summary>
        /// AllocateText runs first, so the counts and arrays exist before the effect, buffers and
        /// texture are created.
        /// </summary>
        public static TextObject CreateTextObject(Device dev, int numChars) {
			TextObject newTextObject = new TextObject();
            newTextObject.AllocateText(numChars);
            newTextObject.CreateEffect(dev);
			newTextObject.CreateVertexBuffer(dev);
            newTextObject.LoadTexture(dev);

			return newTextObject;
		}

        /// <summary>
        /// Rewrites device buffers from each allocated object's stored pos, tex and ind arrays,
        /// skipping null entries.
        /// </summary>
        public static void ResetDeviceScript() {
            for (int i = 0; i < allTextObjects.Length; i++) {
                if (allTextObjects[i]!=null) {
                    if (allTextObjects[i].isTextAllocated) {
                        allTextObjects[i].FillVertexBuffer();
                    }
                }
            }
        }

		/// <summary>
		/// InitText reallocates the arrays to the exact string length before FillVertexBuffer
		/// copies them.
		/// </summary>
		public void SetText(string txt) {
			InitText(txt);
			FillVertexBuffer();
		}

		/// <summary>
		/// Places one quad per character from y = 0 to 1, advancing x by each glyph's width. Every
		/// character, including unmatched ones, uses exactly four vertices and six indices.
		/// </summary>
		public void InitText(string textstr) {
        	textString = textstr;
            int textLength = textstr.Length;
            AllocateText(textLength);
			float xpos = 0F;
			int actVertex = 0, actIndex = 0;
			int ypos, ty;
			for (int charInd = 0; charInd < textLength; charInd++) {
                float px, xlen_n;
                if (FindLetter(textstr[charInd], out ypos, out ty)) {
                    // Glyph width in atlas pixels, using a 512 scale; dividing by 73 and
                    // multiplying by compressFactor gives the advance. Example: strict 'B' has 34
                    // px, so 34/73·0.8 ≈ 0.373.
                    px = (fontTexData[ypos, ty, 1].X - fontTexData[ypos, ty, 0].X)*512f;
                    xlen_n = px / 73 * compressFactor;
                    pos[actVertex+0] = new Vector2(xpos+0,0);
                    pos[actVertex+1] = new Vector2(xpos+xlen_n,0);
                    pos[actVertex+2] = new Vector2(xpos+0,1);
                    pos[actVertex+3] = new Vector2(xpos+xlen_n,1);
                    for (int j = 0; j < 4; j++) {
                        tex[actVertex+j] = fontTexData[ypos,ty,j];
                    }
                    // Two triangles sharing the 0–3 diagonal: (left-top, right-bottom,
                    // left-bottom) and (left-top, right-top, right-bottom).
                    ind[actIndex++] = (short)actVertex;
                    ind[actIndex++] = (short)(actVertex+3);
                    ind[actIndex++] = (short)(actVertex+2);
                    ind[actIndex++] = (short)(actVertex+0);
                    ind[actIndex++] = (short)(actVertex+1);
                    ind[actIndex++] = (short)(actVertex+3);
                    actVertex += 4;
                    xpos += xlen_n;
                } else {
                    // Characters not found in the font, such as a space, get a blank advance of
                    // 0.2·compressFactor (0.16 by default). It samples the atlas's bottom-right
                    // corner from 0.99 to 1.
                    xlen_n = 0.2f*compressFactor;
                    pos[actVertex+0] = new Vector2(xpos+0,0);
                    pos[actVertex+1] = new Vector2(xpos+xlen_n,0);
                    pos[actVertex+2] = new Vector2(xpos+0,1);
                    pos[actVertex+3] = new Vector2(xpos+xlen_n,1);
                    tex[actVertex+0] = new Vector2(0.99f, 0.99f);
                    tex[actVertex+1] = new Vector2(1, 0.99f);
                    tex[actVertex+2] = new Vector2(0.99f, 1);
                    tex[actVertex+3] = new Vector2(1, 1);
                    ind[actIndex++] = (short)actVertex;
                    ind[actIndex++] = (short)(actVertex+3);
                    ind[actIndex++] = (short)(actVertex+2);
                    ind[actIndex++] = (short)(actVertex+0);
                    ind[actIndex++] = (short)(actVertex+1);
                    ind[actIndex++] = (short)(actVertex+3);
                    actVertex += 4;
                    xpos += xlen_n;                        
                }
			}
			// Example: two strict glyphs of 0.373 each give aspect 0.746, which sizeX then uses.
			aspect = xpos;
		}

        /// <summary>
        /// Scans rows, then columns, and returns the first match. On failure both outputs are 0.
        /// Because empty cells hold '\0', a '\0' input matches the first empty cell.
        /// </summary>
        public static bool FindLetter(char chr, out int letter, out int typ) {
            letter = 0;
            typ = 0;
            for (int line = 0; line < nLines; line++) {
                for (int index = 0; index < lineMaxLen; index++) {
                    if (chr == fontIndexData[index, line]) {
                        letter = index;
                        typ = line;
                        return true;
                    }
                }
            }
            return false;
        }

        public void SetOffset(float x, float y) {
            offsetX = x;
            offsetY = y;
        }

        public void SetColor(System.Drawing.Color color) {
            this.color = ColorValue.FromColor(color);
        }

        public void SetSize(float size) {
            this.size = size;
        }

        /// <summary>
        /// This overload converts a System.Drawing.Color; the one below stores a ColorValue
        /// directly.
        /// </summary>
        public void SetAll(float xpos, float ypos, System.Drawing.Color col, float sizeArg) {
            SetOffset(xpos, ypos);
            SetColor(col);
            SetSize(sizeArg);
        }

        public void SetAll(float xpos, float ypos, ColorValue colv, float sizeArg) {
            SetOffset(xpos, ypos);
            color = colv;
            SetSize(sizeArg);
        }

        /// <summary>
        /// Copies positions (with z = 0) and UVs, then indices, clamping both to the locked vertex
        /// buffer's capacity. Example: a 40-vertex buffer with 12 characters of text (48 vertices,
        /// 72 indices) sets vertexCount to 40, indicesCount to 60 and triangleCount to 20.
        /// </summary>
        public void FillVertexBuffer() {
            UserVertexFormats.PTvertex[] vertices = (UserVertexFormats.PTvertex[])vertexBuffer.Lock(0, LockFlags.None);
            int numVertices = pos.Length;
            if (numVertices > vertices.Length) {
                vertexCount = vertices.Length;
                numVertices = vertices.Length;
            }
            int numIndices = ind.Length;
            // The integer division by 4 comes first, so the index limit covers whole quads; for
            // example, 42 vertices give 10·6 = 60 indices.
            if (numIndices > vertices.Length / 4 * 6) {
                indicesCount = vertices.Length / 4 * 6;
                numIndices = vertices.Length / 4 * 6;
                triangleCount = indicesCount / 3;
            }
            for (int i = 0; i < numVertices; i++) {
                vertices[i].position = new Vector3(pos[i].X, pos[i].Y, 0f);
                vertices[i].tex0 = tex[i];
            }
            vertexBuffer.Unlock();
            // Indices are written one after another as 16-bit shorts.
            GraphicsStream indexStream = indexBuffer.Lock(0, 0, LockFlags.None);
            for (int i = 0; i < numIndices; i++) {
                indexStream.Write(ind[i]);
            }
            indexBuffer.Unlock();
        }

        /// <summary>
        /// SetAll runs before UpdateEffect so the new offset, size and colour are what get sent.
        /// The byte alpha becomes 0..1 through /255 before CommitChanges and the draw.
        /// </summary>
        public void DrawText(float xpos, float ypos, System.Drawing.Color color, float size, bool isCurrent, Camera camera, LightProperties light, Counter counter, Device dev) {
            SetAll(xpos, ypos, color, size);
            UpdateEffect(isCurrent, color.A / 255f, camera, light, counter);
            effect.CommitChanges();
            DrawPrimitives(dev, counter);
        }

        public void DrawText(float xpos, float ypos, ColorValue colorValue, float size, bool isCurrent, Camera camera, LightProperties light, Counter counter, Device dev) {
            SetAll(xpos, ypos, colorValue, size);
            UpdateEffect(isCurrent, colorValue.Alpha, camera, light, counter);
            effect.CommitChanges();
            DrawPrimitives(dev, counter);
        }

        /// <summary>
        /// Sets the same parameters as the overload below but leaves the stored colour's alpha
        /// unchanged.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter) {
            effect.SetValue("tex0", textures[0]);
            effect.SetValue("normalMap", textures[1]);
            effect.SetValue("offsetX", offsetX);
            effect.SetValue("offsetY", offsetY);
            effect.SetValue("size", size);
            effect.SetValue("aspect", GameSetup.aspect);
            effect.SetValue("colorMod", color);
            effect.SetValue("sLight", specularColor);
            effect.SetValue("dLight", diffuseColor);
            effect.SetValue("sLightPower", 16f);
            // The viewer is fixed at (0, 0, −1) for the specular term.
            effect.SetValue("eyePos", new Vector4(0f, 0f, -1f, 0f));
            // Light circles with period 4π ≈ 12.6 s. At t = 0 the direction (1.9, −0.5, 3)
            // normalizes to about (0.530, −0.139, 0.837).
            Vector4 lightDir = new Vector4(FMath.Cos(counter.timeSecs / 2f) + 0.9f, FMath.Sin(counter.timeSecs / 2f) - 0.5f, 3f, 0f);
            lightDir.Normalize();
            effect.SetValue("lightDirT", lightDir);
        }

        public void UpdateEffect(bool isCurrent, float alpha, Camera camera, LightProperties light, Counter counter) {
            effect.SetValue("tex0", textures[0]);
            effect.SetValue("normalMap", textures[1]);
            effect.SetValue("offsetX", offsetX);
            effect.SetValue("offsetY", offsetY);
            effect.SetValue("size", size);
            effect.SetValue("aspect", GameSetup.aspect);
            // This changes the instance's stored colour, so the alpha persists into later draws
            // that use the override above.
            color.Alpha = alpha;
            effect.SetValue("colorMod", color);
            effect.SetValue("sLight", specularColor);
            effect.SetValue("dLight", diffuseColor);
            effect.SetValue("sLightPower", 16f);
            effect.SetValue("eyePos", new Vector4(0f, 0f, -1f, 0f));
            Vector4 lightDir = new Vector4(FMath.Cos(counter.timeSecs / 2f) + 0.9f, FMath.Sin(counter.timeSecs / 2f) - 0.5f, 3f, 0f);
            lightDir.Normalize();
            effect.SetValue("lightDirT", lightDir);
        }
    }
}
