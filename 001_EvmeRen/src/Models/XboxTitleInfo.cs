/*
 * Holds one Xbox title's identifiers, type, art URLs, achievement and gamerscore counts, store and
 * publisher details, and last played time. Every value is set from outside; the class computes
 * nothing and checks no relation between its fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace EvmeRen.Models
{
    public class XboxTitleInfo
    {
        public string TitleId { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Devices { get; set; } = new();
        public string? ModernTitleId { get; set; }   // "Modern" TitleID / CV
        public string? Type { get; set; }            // "360Game", "GameCore", "MobileApp", etc.
        public bool IsGame { get; set; }
        public string? BoxArtUrl { get; set; }       // Box Art
        public string? PosterUrl { get; set; }       // Poster (legacy)
        public string? HeroArtUrl { get; set; }      // Hero Art / backdrop
        public string? LogoUrl { get; set; }         // Logo overlay
        public string? KeyArtUrl { get; set; }       // Key Art (Mobile apps)
        public string? TitledHeroArtUrl { get; set; } // Titled Hero Art
        public string? SmallLogoUrl { get; set; }    // Small Logo overlay
        /// <summary>
        /// Current and total counts are independent. Nothing here keeps CurrentGamerscore at or
        /// below TotalGamerscore, and a progress ratio has to handle a total of 0.
        /// </summary>
        public int TotalGamerscore { get; set; }
        public int CurrentGamerscore { get; set; }
        public int TotalAchievementCount { get; set; }
        public int UnlockedAchievementCount { get; set; }
        public string? Pfn { get; set; }             // Microsoft Store package family name
        public string? Description { get; set; }
        public string? PublisherName { get; set; }
        public string? DeveloperName { get; set; }
        public string? ReleaseDate { get; set; }
        /// <summary>
        /// IsXbox360 is a separate flag from Type, and nothing here keeps the two in step.
        /// </summary>
        public bool IsXbox360 { get; set; }
        public DateTime? LastPlayedUtc { get; set; }
    }
}
