// Stand-in for the Entitas library (IComponent): the marker every component implements.
namespace Entitas
{
    public interface IComponent
    {
    }
}
