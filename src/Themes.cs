/*
 * Lists the interface's color tokens, each pairing a resource name with a light and a dark color
 * string in #RRGGBB form.
 */
using System.Windows;

namespace OceanoDrop.Desktop {
    internal static class Themes {
        /// <summary>
        /// Immutable triple: Name is the key the color is known by, and Light and Dark are its two
        /// variants.
        /// </summary>
        internal sealed class Token {
            public readonly string Name;
            public readonly string Light;
            public readonly string Dark;

            internal Token(string name, string light, string dark) {
                Name = name;
                Light = light;
                Dark = dark;
            }
        }

        /// <summary>
        /// Fourteen entries with distinct names, each giving both a light and a dark value.
        /// </summary>
        internal static readonly Token[] Brushes = new Token[] {
            new Token("PaletteCanvas", "#F4F7FD", "#0D1627"),
            new Token("PaletteSurface", "#FFFFFF", "#152035"),
            new Token("PaletteSurfaceAlt", "#FBFCFF", "#111C30"),
            new Token("PaletteHover", "#EDF3FE", "#1D2D4A"),
            new Token("PaletteLine", "#D9E3F3", "#2C3D5B"),
            new Token("PaletteLineStrong", "#A9BCDB", "#697F9F"),
            new Token("PaletteInk", "#172745", "#EDF3FF"),
            new Token("PaletteMuted", "#4E5F7C", "#AABBD8"),
            new Token("PaletteAccent", "#1749B0", "#98BBFF"),
            new Token("PaletteAccentSoft", "#E7EFFF", "#1D335C"),
            new Token("PaletteAccentInk", "#123B91", "#C5D9FF"),
            new Token("PaletteAccentSolid", "#0142DA", "#99BCFF"),
            new Token("PaletteOnAccent", "#FFFFFF", "#101F3A"),
            new Token("PaletteFocus", "#0142DA", "#9DBFFF")
        };
    }
}
