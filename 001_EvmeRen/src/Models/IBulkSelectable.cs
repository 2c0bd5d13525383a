/*
 * A single read-write flag that marks an item as part of a bulk selection.
 */
namespace EvmeRen.Models
{
    public interface IBulkSelectable
    {
        bool IsBulkSelected { get; set; }
    }
}
