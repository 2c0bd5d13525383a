/*
 * Holds the recommendation cards, created at declaration so they exist before
 * LoadRecommendationsAsync runs.
 */
using System.Text.Json;
using System.Windows;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Models.Career;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        public ObservableCollection<RecommendationCard> Recommendations { get; } = new ObservableCollection<RecommendationCard>();
    }
}
