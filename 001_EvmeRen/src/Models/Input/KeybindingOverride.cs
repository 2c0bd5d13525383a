namespace EvmeRen.Models.Input
{
    // One user keybinding override.
    //   Modifiers  = (int)ModifierKeys
    //   Key        = (int)Key
    // Both are plain ints rather than the WPF enums themselves, so a
    // hand-edited value this build's enum does not know can still be read.
    //   CommandId  = the command this binding applies to.
    public sealed class KeybindingOverride
    {
        public string CommandId { get; set; } = string.Empty;
        /// <summary>
        /// Cast back with (ModifierKeys)Modifiers; an unknown value survives the cast as a number.
        /// </summary>
        public int Modifiers { get; set; }
        /// <summary>
        /// Zero equals Key.None.
        /// </summary>
        public int Key { get; set; }
    }
}
