/*
 * Shortens titles to fit menu lines, using the tablet line length on tablets and the phone length
 * on other devices.
 */
using System;
using Newtonsoft.Json;
using PCLStorage;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public class StringsManager : IDisposable
    {
        public StringsManager()
        {
        }

        /// <summary>
        /// Clear the resources
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Titles shorter than the line length pass through unchanged. Longer ones are cut at the
        /// last space when its index is above length minus ten, or otherwise to length minus three
        /// characters, and "..." is added. With length 20 and a 30-character title whose last early
        /// space is at index 15, the result is 14 characters plus "...". Without such a space it is
        /// 17 characters plus "...". Any exception, such as from a null title, gives "Error".
        /// </summary>
        public string TruncateTitleForMenu(string title, int lineLengthTablet, int lineLengthPhone)
        {
            try
            {
                string trimmedTitle = string.Empty;

                int charLinesCount = Device.Idiom == TargetIdiom.Tablet
                  ? lineLengthTablet
                  : lineLengthPhone;
                if (title.Length < charLinesCount)
                {
                    trimmedTitle = title;
                }
                else
                {
                    int lastWhiteSpace = title.Substring(0, charLinesCount).LastIndexOf(' ');

                    if (lastWhiteSpace > charLinesCount - 10)
                    {
                        // Cutting at lastWhiteSpace - 1 also drops the character just before the
                        // space.
                        trimmedTitle = title.Substring(0, lastWhiteSpace - 1) + "...";
                    }
                    else
                    {
                        trimmedTitle = title.Substring(0, charLinesCount - 3) + "...";
                    }
                }

                return trimmedTitle;
            }
            catch (Exception)
            { }

            return "Error";
        }

        /// <summary>
        /// Turns the last space within the first line into a newline, or inserts a newline at the
        /// line length when there is no space. Titles longer than twice the line length are then
        /// cut to that many characters plus "...". With length 10 and a 25-character title whose
        /// space is at index 6, the result is 20 characters plus "...". Unlike the one-row method,
        /// this one lets exceptions reach the caller.
        /// </summary>
        public string TruncateTitleForMenuTwoRows(string title, int lineLengthTablet, int lineLengthPhone)
        {
            string trimmedTitle = string.Empty;

            int charLinesCount = Device.Idiom == TargetIdiom.Tablet
              ? lineLengthTablet
              : lineLengthPhone;

            int doubleTheCharLinesCount = charLinesCount * 2;

            if (title.Length < charLinesCount)
            {
                trimmedTitle = title;
            }
            else if (title.Length > doubleTheCharLinesCount)
            {
                int lastWhiteSpace = title.Substring(0, charLinesCount).LastIndexOf(' ');
                // When no space falls within the first line, LastIndexOf returns -1 and Remove
                // is skipped: the break goes in at the line length.
                trimmedTitle = (lastWhiteSpace < 0 ? title.Insert(charLinesCount, "\n") : title.Remove(lastWhiteSpace, 1).Insert(lastWhiteSpace, "\n")).Substring(0, doubleTheCharLinesCount) + "...";
            }
            else
            {
                int lastWhiteSpace = title.Substring(0, charLinesCount).LastIndexOf(' ');
                trimmedTitle = lastWhiteSpace < 0 ? title.Insert(charLinesCount, "\n") : title.Remove(lastWhiteSpace, 1).Insert(lastWhiteSpace, "\n");
            }

            return trimmedTitle;
        }
    }
}
