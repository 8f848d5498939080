using System;
using System.IO;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in unit on its fixed ports (HTTP 80, TCP 4998, beacons to 9131); every test that
    /// needs it joins this collection, so only one runs at a time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class GlobalCacheUnitCollection : ICollectionFixture<GlobalCacheUnitFixture>
    {
        public const string Name = "Global Cache unit";
    }

    public sealed class GlobalCacheUnitFixture : IDisposable
    {
        public GlobalCacheUnitFixture()
        {
            Unit = new GlobalCacheUnit(80, 4998, Path.Combine(AppContext.BaseDirectory, "Data"));
        }

        public GlobalCacheUnit Unit { get; }

        public void Dispose()
        {
            Unit.Dispose();
        }
    }
}
