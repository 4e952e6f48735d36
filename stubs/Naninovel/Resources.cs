// Stand-in for Naninovel's resource loaders: each reads files named <path>.* under one folder,
// keeps what it loaded, and raises OnLoaded when a resource is loaded, not when a loaded one is
// asked for again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Naninovel
{
    public interface IResourceLoader
    {
    }

    public interface IResourceLoader<TResource> : IResourceLoader where TResource : UnityEngine.Object
    {
        event Action<Resource<TResource>> OnLoaded;

        Task<IReadOnlyCollection<string>> Locate(string path);

        Task<Resource<TResource>> Load(string path, object holder);

        void Release(string path, object holder);

        bool IsLoaded(string path);

        Resource<TResource> GetLoaded(string path);
    }

    public class Resource<TResource> where TResource : UnityEngine.Object
    {
        public Resource(string path, TResource obj)
        {
            Path = path;
            Object = obj;
        }

        public string Path { get; }

        public TResource Object { get; }

        public bool Valid => Object != null;
    }

    public class ResourceLoader<TResource> : IResourceLoader<TResource> where TResource : UnityEngine.Object
    {
        private readonly string prefix;
        private readonly string folder;
        private readonly Func<string, string, TResource> create;
        private readonly Dictionary<string, Resource<TResource>> loaded = new Dictionary<string, Resource<TResource>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<object>> holders = new Dictionary<string, HashSet<object>>(StringComparer.OrdinalIgnoreCase);

        /// <param name="create">Makes the object from its file and its path under the folder.</param>
        public ResourceLoader(string prefix, string folder, Func<string, string, TResource> create)
        {
            this.prefix = prefix;
            this.folder = folder;
            this.create = create;
        }

        public event Action<Resource<TResource>> OnLoaded;

        public IEnumerable<Resource<TResource>> Loaded => loaded.Values;

        public string FindFile(string path)
        {
            var dir = System.IO.Path.Combine(folder, System.IO.Path.GetDirectoryName(path) ?? string.Empty);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, System.IO.Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault() : null;
        }

        public Task<IReadOnlyCollection<string>> Locate(string path)
        {
            var root = System.IO.Path.Combine(folder, path ?? string.Empty);
            IReadOnlyCollection<string> found = Directory.Exists(root)
                ? Directory.GetFiles(root, "*.*", SearchOption.AllDirectories)
                    .Select(f => System.IO.Path.ChangeExtension(System.IO.Path.GetRelativePath(folder, f), null).Replace('\\', '/')).ToList()
                : new List<string>();
            return Task.FromResult(found);
        }

        /// <summary>
        /// The returned task has already finished, because the file is read and the object created
        /// synchronously; Naninovel's loaders load resources asynchronously.
        /// </summary>
        public Task<Resource<TResource>> Load(string path, object holder)
        {
            if (!loaded.TryGetValue(path, out var resource))
            {
                var file = FindFile(path);
                if (file == null)
                    return Task.FromResult<Resource<TResource>>(null);
                resource = new Resource<TResource>(prefix.Length == 0 ? path : prefix + "/" + path, create(file, path));
                loaded[path] = resource;
                holders[path] = new HashSet<object>();
                OnLoaded?.Invoke(resource);
            }
            holders[path].Add(holder);
            return Task.FromResult(resource);
        }

        public void Release(string path, object holder)
        {
            if (!holders.TryGetValue(path, out var set) || !set.Remove(holder) || set.Count > 0)
                return;
            UnityEngine.Object.Destroy(loaded[path].Object);
            loaded.Remove(path);
            holders.Remove(path);
        }

        public bool IsLoaded(string path) => loaded.ContainsKey(path);

        public Resource<TResource> GetLoaded(string path) => loaded.TryGetValue(path, out var resource) ? resource : null;
    }

    public static class ScriptAssets
    {
        /// <summary>The game's script paths, such as "Scenario/scenario1", without extension.</summary>
        public static IReadOnlyCollection<string> GetAllPaths() => Engine.GetService<IScriptManager>()?.ScriptLoader.Locate(null).Result;
    }
}
