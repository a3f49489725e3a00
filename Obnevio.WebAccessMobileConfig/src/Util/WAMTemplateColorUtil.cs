using System;
using System.Linq;

namespace Obnevio.WebAccessMobileConfig.Util
{
    /// <summary>
    /// Maps a template colour to the icon palette: the entry icons come tinted in the colours
    /// below, numbered from 1 (the folder color/&lt;index&gt;/ of the icons).
    /// </summary>
    public class WAMTemplateColorUtil
    {
        private static readonly int[][] Palette =
        {
            new[] { 255, 0, 0 },     // 1 red
            new[] { 255, 128, 0 },   // 2 orange
            new[] { 255, 255, 0 },   // 3 yellow
            new[] { 0, 255, 0 },     // 4 lime
            new[] { 0, 128, 0 },     // 5 green
            new[] { 0, 128, 128 },   // 6 teal
            new[] { 0, 255, 255 },   // 7 cyan
            new[] { 0, 0, 255 },     // 8 blue
            new[] { 0, 0, 128 },     // 9 navy
            new[] { 128, 0, 128 },   // 10 purple
            new[] { 255, 0, 255 },   // 11 magenta
            new[] { 128, 0, 0 },     // 12 maroon
            new[] { 128, 128, 0 },   // 13 olive
            new[] { 128, 128, 128 }, // 14 grey
            new[] { 192, 192, 192 }, // 15 silver
            new[] { 153, 102, 51 },  // 16 brown
        };

        public static WAMTemplateColorUtil Instance { get; } = new WAMTemplateColorUtil();

        private WAMTemplateColorUtil()
        {
        }

        /// <summary>The index of the palette colour nearest to (red, green, blue).</summary>
        public int GetIndexFromColor(int red, int green, int blue)
        {
            Func<int[], int> distance = c => (c[0] - red) * (c[0] - red) + (c[1] - green) * (c[1] - green) + (c[2] - blue) * (c[2] - blue);
            int nearest = Enumerable.Range(0, Palette.Length).OrderBy(i => distance(Palette[i])).First();
            return nearest + 1;
        }
    }
}
