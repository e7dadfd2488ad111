/*
 * Spawn takes a start position and velocity, with gravity defaulting to 20 when omitted. End gives
 * the final position and a broke flag.
 */
namespace AlleTo.View
{
    public interface IProjectileView
    {
        void Spawn(string id, string item, float x, float y, float z, float vx, float vy, float vz, float gravity = 20f);
        void End(string id, float x, float y, float z, bool broke);
        void Clear();
    }
}
