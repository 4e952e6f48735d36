// Stand-in for Unity's textures, materials, asset bundles and scene events. Texture2D.LoadImage reads
// the size from a PNG or JPEG header; an asset bundle file is text, one asset name a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!TryReadSize(data, out var w, out var h))
                return false;
            width = w;
            height = h;
            return true;
        }

        private static bool TryReadSize(byte[] data, out int w, out int h)
        {
            w = h = 0;
            if (data == null)
                return false;
            // PNG: the IHDR chunk follows the 8-byte signature, width and height big-endian.
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = BigEndian(data, 16, 4);
                h = BigEndian(data, 20, 4);
                return true;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                return false;
            // JPEG: walk the segments up to a start-of-frame marker, which holds height then width.
            for (var i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + BigEndian(data, i + 2, 2))
            {
                var marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = BigEndian(data, i + 5, 2);
                    w = BigEndian(data, i + 7, 2);
                    return true;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
                value = value << 8 | data[offset + i];
            return value;
        }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>What an actor last drew into this texture; null when empty.</summary>
        public Texture Content { get; set; }

        public bool IsCreated() => created;

        public bool Create() => created = true;
    }

    public class Material : Object
    {
    }

    public class AssetBundle : Object
    {
        private readonly HashSet<string> assetNames;

        private AssetBundle(IEnumerable<string> assetNames)
        {
            this.assetNames = new HashSet<string>(assetNames.Select(n => n.Trim()));
        }

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle(File.ReadAllLines(path)) : null;

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name))
                return null;
            var asset = (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            return asset;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Raised by the host once the game's first scene is up.</summary>
        public static void RaiseSceneLoaded() => sceneLoaded?.Invoke(new Scene(true), LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture { get; set; }
    }
}
