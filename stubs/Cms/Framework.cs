// Stand-in for the CMS host's framework services: the object cache, localization and client resources.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Extensions.Caching.Memory;

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType { Sliding, Absolute }

    public enum ReadStrategy { Immediate, Wait }

    public class CacheEvictionPolicy
    {
        /// <summary>
        /// This stub's policy holds only an expiration and its type; the CMS policy can also tie an
        /// entry to other cache keys and master keys, so that removing one of those evicts it,
        /// which nothing here can express.
        /// </summary>
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
        {
            Expiration = expiration;
            TimeoutType = timeoutType;
        }

        public TimeSpan Expiration { get; }
        public CacheTimeoutType TimeoutType { get; }
    }

    public interface ISynchronizedObjectInstanceCache
    {
        bool TryGet<T>(string key, ReadStrategy readStrategy, out T value);
        void Insert(string key, object? value, CacheEvictionPolicy evictionPolicy);
        T ReadThrough<T>(string key, Func<T> getItem, Func<T, CacheEvictionPolicy> evictionPolicy, ReadStrategy readStrategy);
    }

    /// <summary>The object cache over IMemoryCache; it honours the eviction policy, and Wait lets one caller load a missing entry.</summary>
    public class MemoryObjectInstanceCache : ISynchronizedObjectInstanceCache
    {
        private readonly IMemoryCache _cache;
        private readonly object _loadLock = new();

        public MemoryObjectInstanceCache(IMemoryCache cache) => _cache = cache;

        /// <summary>
        /// readStrategy is ignored in this stub, so TryGet never waits for a load that ReadThrough
        /// is running; the CMS cache with ReadStrategy.Wait blocks until that load finishes and
        /// then returns its item.
        /// </summary>
        public bool TryGet<T>(string key, ReadStrategy readStrategy, out T value)
        {
            if (_cache.TryGetValue(key, out var cached) && cached is T typed)
            {
                value = typed;
                return true;
            }

            value = default!;
            return false;
        }

        public void Insert(string key, object? value, CacheEvictionPolicy evictionPolicy)
        {
            var entryOptions = new MemoryCacheEntryOptions();
            if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding)
            {
                entryOptions.SlidingExpiration = evictionPolicy.Expiration;
            }
            else
            {
                entryOptions.AbsoluteExpirationRelativeToNow = evictionPolicy.Expiration;
            }

            _cache.Set(key, value, entryOptions);
        }

        public T ReadThrough<T>(string key, Func<T> getItem, Func<T, CacheEvictionPolicy> evictionPolicy, ReadStrategy readStrategy)
        {
            if (TryGet(key, readStrategy, out T value))
            {
                return value;
            }

            if (readStrategy == ReadStrategy.Wait)
            {
                lock (_loadLock)
                {
                    return TryGet(key, readStrategy, out value) ? value : Load();
                }
            }

            return Load();

            T Load()
            {
                var item = getItem();
                Insert(key, item, evictionPolicy(item));
                return item;
            }
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// Reads the XML language files embedded in the loaded assemblies (resources ending in ".lang.xml":
    /// &lt;languages&gt;&lt;language id="en"&gt;...&lt;/language&gt;&lt;/languages&gt;) and looks a path such as
    /// "/damfeatures/heading" up in the current UI culture, then in English.
    /// </summary>
    public class LocalizationService
    {
        private readonly Lazy<List<XElement>> _languages;

        public LocalizationService(IEnumerable<Assembly> assemblies)
        {
            _languages = new(() => assemblies
                .SelectMany(a => a.GetManifestResourceNames()
                    .Where(n => n.EndsWith(".lang.xml", StringComparison.OrdinalIgnoreCase))
                    .Select(n => { using var stream = a.GetManifestResourceStream(n)!; return XDocument.Load(stream); }))
                .SelectMany(d => d.Root!.Elements("language"))
                .ToList());
        }

        public string GetString(string path) => GetString(path, string.Empty);

        public string GetString(string path, string fallback)
        {
            var names = path.Trim('/').Split('/');
            foreach (var culture in new[] { CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en" })
            {
                foreach (var language in _languages.Value.Where(l => (string?)l.Attribute("id") == culture))
                {
                    var element = names.Aggregate((XElement?)language, (e, name) => e?.Element(name));
                    if (element is not null)
                    {
                        return element.Value;
                    }
                }
            }

            return fallback;
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }

    /// <summary>
    /// An empty class in this stub, over an interface with no members; the CMS client resource
    /// service has members for getting the client resources a page needs, and this stub has none.
    /// </summary>
    public class ClientResourceService : IClientResourceService { }
}
