using dalreNor.Core;

namespace dalreNor.Plugins.SearchEm
{
    /// <summary>
    /// Registered with the other plugins; nothing in the code tells what it does beyond its name.
    /// </summary>
    public class SearchEmPlugin : dalreNorPlugin
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public string Name()
        {
            return "SearchEm";
        }
    }
}
