/*
 * Holds one theme's fixed set of named colors. Every property is required and init-only, so a
 * Palette can only be created by an object initializer that sets all fifteen colors, and it cannot
 * be changed after that.
 */
using System.Drawing;

namespace SolveRen
{
    public sealed class Palette
    {
        public required Color Bg { get; init; }
        public required Color Card { get; init; }
        public required Color CardBorder { get; init; }
        public required Color TextPrimary { get; init; }
        public required Color TextSecondary { get; init; }
        public required Color Amber { get; init; }
        public required Color AmberHover { get; init; }
        public required Color AmberDown { get; init; }
        public required Color Cream { get; init; }
        public required Color CreamText { get; init; }
        public required Color DarkButton { get; init; }
        public required Color DarkButtonHover { get; init; }
        public required Color DarkButtonDown { get; init; }
        public required Color PrimaryText { get; init; }
        public required Color FooterBrand { get; init; }
    }
}
