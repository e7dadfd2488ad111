/*
 * Updates resource nodes by id with hp and a depleted flag, along with highlight and hit effects.
 */
namespace AlleTo.View
{
    public interface INodeView
    {
        void SetState(string id, int hp, bool depleted);
        void SetHighlighted(string id);
        void HitEffect(string id);
    }
}
