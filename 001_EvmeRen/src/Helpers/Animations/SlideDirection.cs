namespace EvmeRen.Helpers.Animations;

/// <summary>The way an element travels in <see cref="Motion.SlideIn"/> and <see cref="Motion.SlideOut"/>.</summary>
public enum SlideDirection
{
    Up,
    Down,
    Left,
    Right,
}
