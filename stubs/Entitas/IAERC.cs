// Stand-in for the Entitas library (IAERC): the reference counter an entity carries.
namespace Entitas
{
    public interface IAERC
    {
        int retainCount { get; }
        void Retain(object owner);
        void Release(object owner);
    }
}
