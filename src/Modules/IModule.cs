/*
 * Module contract: Init reports success as a bool; GetError supplies an error text.
 */
namespace Modules
{
    public interface IModule
    {
        bool Init(string[] args);
        void PostInit();
        string GetError();
    }
}
