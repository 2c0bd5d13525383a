/*
 * Holds the identity and status values shown in the profile hero. Each property has a private
 * setter and a default, so the hero binds to placeholders before the first snapshot is applied.
 * The _edit fields keep the editor's pending values apart from the displayed ones.
 */
using System.ComponentModel;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using Services = EvmeRen.Services;
using SysIOPath = System.IO.Path;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// The localized default is computed once, when the instance is created.
        /// </summary>
        public string DisplayName { get; private set; } = L("Player");

        public string Username { get; private set; } = "";

        public string PublicId { get; private set; } = "";

        public string Bio { get; private set; } = "";

        public string Email { get; private set; } = "";

        public string AvatarPath { get; private set; } = "";

        public string AvatarLocalPath { get; private set; } = "";

        public string CountryCode { get; private set; } = "";

        public string Title { get; private set; } = "";

        /// <summary>
        /// The level starts at 1 rather than 0.
        /// </summary>
        public int Level { get; private set; } = 1;

        public string EquippedTitleDisplay { get; private set; } = "";

        public string TierRingKey { get; private set; } = "";

        public string MemberSinceText { get; private set; } = "";

        public string LastActivityText { get; private set; } = "";

        public string StatusText { get; private set; } = "";

        public string XpToNextText { get; private set; } = "";

        public string LocalAvatarPath { get; private set; } = "";

        /// <summary>
        /// Edited values are kept in these fields, separate from DisplayName, Bio, CountryCode and
        /// StatusText, so the displayed values stay as they are while editing.
        /// </summary>
        private string _editDisplayName = "";

        private string _editBio       = "";
        private string _editCountryCode = "";

        private string _editStatus = "";

    }
}
