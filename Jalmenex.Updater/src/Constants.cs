/*
 * Holds the configuration file name as a constant in a class that cannot be instantiated.
 */
namespace Jalmenex.Updater
{
    public sealed class Constants
    {
        public const string ConfigFileName = "config.cfg";

        private Constants()
        { }
    }
}
