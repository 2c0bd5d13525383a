using System.Windows.Input;

namespace EvmeRen.Models.Input
{
    // One entry in the app's command registry. Id is a plain string rather
    // than a closed enum so a user override can name a command id this build
    // does not know.
    public sealed class AppCommandDescriptor
    {
        /// <summary>
        /// An Id absent from the registry can still arrive via an override.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string NameKey { get; set; } = string.Empty;
        public AppCommandCategory Category { get; set; }
        /// <summary>
        /// The built-in chord; a KeybindingOverride with a matching CommandId is meant to replace
        /// it.
        /// </summary>
        public ModifierKeys DefaultModifiers { get; set; }
        public Key DefaultKey { get; set; }
        // True (default) = kept behind the power-user gate.
        public bool RequiresPowerUser { get; set; } = true;
    }
}
