/*
 * Paper styles for journal pages and the three kinds of sticky note.
 */
namespace EvmeRen.Models
{
    public enum PaperStyle
    {
        Blank,
        Lined,
        Grid,
    }

    public enum StickyNoteType
    {
        Text,
        Image,
        Checklist,
    }
}
