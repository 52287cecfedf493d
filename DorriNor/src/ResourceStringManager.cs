/*
 * Exposes one shared ResourceManager over the DorriNor.Properties.Resources string table, and the
 * window gets its messages, titles and status texts through it.
 */
using System;
using System.Resources;
using System.Reflection;

namespace DorriNor
{
    /// <summary>
    /// Lazily created single instance that wraps the DorriNor.Properties.Resources strings of this
    /// assembly.
    /// </summary>
    public class ResourceStringManager
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so the private constructor runs only once.
        /// </summary>
        private static readonly Lazy<ResourceStringManager> lazy = new Lazy<ResourceStringManager>(() => new ResourceStringManager());

        private ResourceManager _resourceManager;

        public ResourceManager ResourceManager
        {
            get { return _resourceManager; }
        }

        public static ResourceStringManager Instance { get { return lazy.Value; } }

        private ResourceStringManager()
        {
            _resourceManager = new ResourceManager("DorriNor.Properties.Resources", Assembly.GetExecutingAssembly());
            
        }

    }
}
