using Xunit;

namespace nordaria.Tests
{
    // The services are singletons that share state, so their tests run one after another.
    [CollectionDefinition("Services", DisableParallelization = true)]
    public class ServicesCollection { }
}
