// Stand-in for the iikoFront cash terminal (the in-memory front comes with its own change).
namespace Resto.Front.Api
{
    public static partial class PluginContext
    {
        public static void Shutdown(string reason)
        {
            Log.Warn("Plugin asked to shut down: " + reason);
        }
    }
}
