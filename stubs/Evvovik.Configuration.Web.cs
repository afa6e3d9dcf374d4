// Stand-in for the maker's Evvovik.Configuration.Web library; the configuration portal is not rebuilt.
using System.Reflection;
using Evvovik.Configuration.Web.Models;

namespace Evvovik.Configuration.Web
{
    /// <summary>
    /// ResourceFileProvider keeps only the root component and gives "/" plus that name as its URL;
    /// RootComponent returns the same instance. The model, link and service types here hold nothing
    /// beyond their properties.
    /// </summary>
    public interface IResourceFileProvider
    {
        ResourceFileProvider RootComponent();
    }

    public class ResourceFileProvider : IResourceFileProvider
    {
        private readonly string _rootComponent;

        public ResourceFileProvider(string prefix, Assembly assembly, string rootComponent)
        {
            _rootComponent = rootComponent;
        }

        public ResourceFileProvider RootComponent() => this;

        public string GetResourcePathAsUrl() => "/" + _rootComponent;
    }

    public class DevelopmentResourceFileProvider : ResourceFileProvider
    {
        public DevelopmentResourceFileProvider(ILogger logger, string path, string rootComponent)
            : base(path, null, rootComponent)
        {
        }
    }
}

namespace Evvovik.Configuration.Web.Models
{
    public class MicroServiceInformation
    {
        public string RootComponentUrl { get; set; }
        public string RootRoutePath { get; set; }
        public string RootRouteName { get; set; }
        public string DefaultRoute { get; set; }
        public string RootComponentName { get; set; }
        public string MenuTranslationKey { get; set; }
    }

    public class Link
    {
        public Link(string scheme, int port, string path)
        {
        }
    }

    public class Links
    {
        public Link Server { get; set; }
        public Link Api { get; set; }
        public Link Configuration { get; set; }
    }
}

namespace Evvovik.Configuration.Web.Services
{
    public interface IMicroServiceInformationProvider { }

    public class MicroServiceInformationProvider : IMicroServiceInformationProvider
    {
        public MicroServiceInformationProvider(List<MicroServiceInformation> informations)
        {
        }
    }

    public interface IAuthenticationServerDiscovery { }

    public class SrsAuthenticationServerDiscovery : IAuthenticationServerDiscovery { }

    public interface IDiscoverer { }

    public class NullDiscoverer : IDiscoverer { }
}
