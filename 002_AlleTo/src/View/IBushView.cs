/*
 * Reflects bush state by string id, both the harvested flag and the highlight.
 */
namespace AlleTo.View
{
    public interface IBushView
    {
        void SetHarvested(string id, bool harvested);
        void SetHighlighted(string id);
    }
}
