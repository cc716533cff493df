/*
 * Lets the loader report progress text to whatever host displays it.
 */
namespace Jalmenex.Updater
{
    public interface IHost
    {
        void SetText(string text);
    }
}
