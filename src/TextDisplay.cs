/*
 * Shows a line of text for a set number of seconds, fading it in and out and drawing it with a
 * dark outline. InitFont must run first: it builds a Direct3D font scaled to the window height and
 * records it in a shared static list. DisplayText then stamps a start time from the counter, and
 * RenderText, called each frame with the same counter, draws the text only inside that time
 * window. DisposeFonts releases every registered font at once.
 */
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Font = Microsoft.DirectX.Direct3D.Font;

namespace RollinCoaster
{
	// display text which stays for fixed period of time
    public class TextDisplay
    {
        /// <summary>
        /// Every font made by InitFont is appended here, so DisposeFonts can release them all
        /// without a reference to each instance.
        /// </summary>
        public static Font[] allFonts;
        public Font font;
        public string text;
        public ColorValue color;
        public ColorValue colorOutline;
        public float startedTime;
        public float displayTime;
        public DrawTextFormat drawTextFormat;
        public Rectangle drawingRectangle;

        // add a font
        public static void AddFont(Font font)
        {
            Font[] newFonts;
            if (allFonts == null)
                allFonts = new Font[0];
            // The array grows by exactly one, and the old entries are copied across. A font added
            // twice is stored twice.
            newFonts = new Font[allFonts.Length + 1];

            for (int i = 0; i < allFonts.Length; i++)
            {
                newFonts[i] = allFonts[i];
            }
            newFonts[allFonts.Length] = font;

            allFonts = newFonts;
        }


        // dispose all fonts
        public static void DisposeFonts()
        {
            // Nothing happens if no font was ever added. Null slots are skipped.
            if (allFonts != null)
            {
                for (int i = 0; i < allFonts.Length; i++)
                {
                    if (allFonts[i] != null)
                    {
                        allFonts[i].Dispose();
                    }
                }
            }
        }


        // initial font 
        public void InitFont(Device device, float normalizedFontSize, FontStyle fontStyle, ColorValue colorValue, DrawTextFormat drawTextFormat, Rectangle rectangle)
        {
			// The size scales with the window height against a 400-pixel baseline. For example, a
			// window 800 pixels tall with a normalized size of 10 gives a 20-point font.
			float fontSize = GameSetup.windowSizeY / 400.0f * normalizedFontSize;
			System.Drawing.Font drawingFont = new System.Drawing.Font("Arial", fontSize, fontStyle);
            font = new Font(device, drawingFont);
            drawingFont.Dispose();      // the Direct3D font keeps its own copy of the description
            // The font is registered so that DisposeFonts can release it later.
            AddFont(font);
            color = colorValue;
            // The outline is black, and RenderText fades it with the same alpha as the text.
            colorOutline = new ColorValue(0.0f, 0.0f, 0.0f);
            this.drawTextFormat = drawTextFormat;
            this.drawingRectangle = rectangle;
        }


        // display a text
        public void DisplayText(string text, Counter counter, float displayTime)
        {
            this.text = text;
			this.displayTime = displayTime;
            // Only the start time is stored. The text becomes visible on the next RenderText call
            // whose counter time is past it.
            startedTime = counter.timeSecs;
        }


        // method for redering the text 
        public void RenderText(Counter counter)
        {
            // Both bounds are strict, so nothing is drawn at exactly the start or end time.
            if (counter.timeSecs > startedTime & counter.timeSecs < startedTime + displayTime)
            {
                // calculates the alpha-value for smooth displaying 
                float alphaValue = 1.0f;
                // The fade length is displayTime times smoothPeriod, which is always 0.5 seconds.
                // For example, with displayTime 4, smoothPeriod is 0.125, so alpha rises from 0 to
                // 1 over the first half second and falls over the last.
                float smoothPeriod = 0.5f / displayTime;
                if (counter.timeSecs < startedTime + displayTime * smoothPeriod)
                {
                    alphaValue = (counter.timeSecs - startedTime) / (displayTime * smoothPeriod);
                }
                // If displayTime is under one second, the two fades overlap, and this later
                // assignment decides alpha.
                if (counter.timeSecs > startedTime + displayTime * (1.0f - smoothPeriod))
                {
                    alphaValue = 1.0f - (counter.timeSecs - (startedTime + displayTime * (1.0f - smoothPeriod))) / (displayTime * smoothPeriod);
                }


                // calculate the colors
                ColorValue colorWithAlpha = new ColorValue(color.Red, color.Green, color.Blue, alphaValue);
                // ToArgb packs the 0 to 1 alpha into the colour's alpha byte, so the fade carries
                // into the drawn colour.
                Color drawingColorText = System.Drawing.Color.FromArgb(colorWithAlpha.ToArgb());
                colorWithAlpha = new ColorValue(colorOutline.Red, colorOutline.Green, colorOutline.Blue, alphaValue);
                Color drawingColorOutline = System.Drawing.Color.FromArgb(colorWithAlpha.ToArgb());


                // calculate the drawing rectangles for to emulate the outline
                int outline = 2;
                // Four copies are offset 2 pixels diagonally, forming a rim around the text.
                Rectangle rect1 = new Rectangle(drawingRectangle.X + outline, drawingRectangle.Y + outline, drawingRectangle.Width, drawingRectangle.Height);
                Rectangle rect2 = new Rectangle(drawingRectangle.X - outline, drawingRectangle.Y - outline, drawingRectangle.Width, drawingRectangle.Height);
                Rectangle rect3 = new Rectangle(drawingRectangle.X - outline, drawingRectangle.Y + outline, drawingRectangle.Width, drawingRectangle.Height);
                Rectangle rect4 = new Rectangle(drawingRectangle.X + outline, drawingRectangle.Y - outline, drawingRectangle.Width, drawingRectangle.Height);

                // draw the background text
                font.DrawText(null, text, rect1, drawTextFormat, drawingColorOutline);
                font.DrawText(null, text, rect2, drawTextFormat, drawingColorOutline);
                font.DrawText(null, text, rect3, drawTextFormat, drawingColorOutline);
                font.DrawText(null, text, rect4, drawTextFormat, drawingColorOutline);

                // draw the text
                font.DrawText(null, text, drawingRectangle, drawTextFormat, drawingColorText);
            }
        }


        // method to check if text is displaying right now
        public bool IsDisplaying(Counter counter)
        {
            // This uses the same strict window as RenderText, so it is true exactly when
            // RenderText draws.
            if (counter.timeSecs > startedTime & counter.timeSecs < startedTime + displayTime)
                return true;
            else
                return false;
        }


        // dispose the font
        public void DisposeFont()
        {
            font.Dispose();
        }
    }
}
