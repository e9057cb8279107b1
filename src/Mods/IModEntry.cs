/*
 * Contract for mods, with separate client and server initialisation.
 */
namespace Mods
{
    public interface IModEntry
    {
        void InitAsClient();
        void InitAsServer();
    }   
}
