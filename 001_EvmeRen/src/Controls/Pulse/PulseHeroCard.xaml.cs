using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The lead story card of the Pulse front page; a click opens the story by its id.</summary>
    public partial class PulseHeroCard : UserControl
    {
        public static readonly DependencyProperty StoryProperty =
            DependencyProperty.Register(nameof(Story), typeof(PulseHeroStory), typeof(PulseHeroCard),
                new PropertyMetadata(null, OnStoryChanged));

        public PulseHeroCard()
        {
            InitializeComponent();
            Visibility = Visibility.Collapsed;
        }

        /// <summary>Raised with the story's id when the card is clicked.</summary>
        public event EventHandler<string>? StoryActivated;

        public PulseHeroStory? Story
        {
            get => (PulseHeroStory?)GetValue(StoryProperty);
            set => SetValue(StoryProperty, value);
        }

        /// <summary>The card binds its text to the story; it hides while there is none.</summary>
        private static void OnStoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseHeroCard card) return;
            var story = e.NewValue as PulseHeroStory;
            card.CardRoot.DataContext = story;
            card.LibraryChip.Visibility = story?.IsInYourLibrary == true ? Visibility.Visible : Visibility.Collapsed;
            card.Visibility = story == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var id = Story?.Id;
            if (!string.IsNullOrWhiteSpace(id)) StoryActivated?.Invoke(this, id);
        }
    }
}
