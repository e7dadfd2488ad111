/*
 * Updates trees by id with hp and a felled flag, along with hit effects and highlight.
 */
namespace AlleTo.View
{
    public interface ITreeView
    {
        void SetState(string id, int hp, bool felled);
        void HitEffect(string id);
        void SetHighlighted(string id);
    }
}
