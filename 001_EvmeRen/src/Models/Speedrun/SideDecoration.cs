/*
 * Describes a decoration placed beside the overlay. It can be an image or text, with position,
 * scale, font, colour and effect settings.
 */
using System;

namespace EvmeRen.Models.Speedrun
{
    public sealed class SideDecoration
    {
        /// <summary>
        /// A new instance gets a fresh GUID as 32 hex digits with no hyphens, unless this value is
        /// replaced, for example when loading saved data.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Kind { get; set; } = "image";
        public double X { get; set; }
        public double Y { get; set; }
        public string? ImagePath { get; set; }
        public string? Text { get; set; }
        public double Scale { get; set; } = 1.0;
        public double FontSize { get; set; } = 48;
        public string? FontFamily { get; set; }
        public string? ColorHex { get; set; }
        public string? Effect { get; set; }
    }
}
