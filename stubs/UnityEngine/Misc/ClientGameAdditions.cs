// Stands in for the members of Unity's engine API that the client's game world (013_ALRALORGame,
// 007_ALRALOR/src/Game, 001, 011) calls and the rest of this stand-in did not hold.
namespace UnityEngine.Rendering
{
    public static class ClientGameCommandBufferAdditions
    {
        /// <summary>CommandBuffer.SetGlobalInteger(string, int): the name form of the id overload.</summary>
        public static void SetGlobalInteger(this CommandBuffer buffer, string name, int value)
            => buffer.SetGlobalInteger(Shader.PropertyToID(name), value);
    }
}
