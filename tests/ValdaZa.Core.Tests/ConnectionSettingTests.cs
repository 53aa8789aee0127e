/*
 * Checks how TCP_ConnectionSetting turns a semicolon-separated key=value string into its fields.
 * The tests cover keyword aliases, numeric and named SSL values, defaults and their App.config
 * override, and unknown keys kept in ExtraProperties. They also cover concurrent first reads of
 * HostEndPoints and Create returning one cached instance per identical string.
 */
using System.Security.Authentication;
using ValdaZa.Core.Framework;
using Xunit;

namespace ValdaZa.Core.Tests
{
    public class ConnectionSettingTests
    {
        [Fact]
        public void KeywordsAndTheirAliasesFillTheFields()
        {
            // Several alternative spellings appear here (Server, Uid, Pwd, Connect Timeout, Pool
            // IdleTime, ConnectionLifetime), and each must land in its field. ConnectionLifetime
            // fills ConnectionIdleTime, and the numeric SslMode=2 maps to Required.
            var settings = new TCP_ConnectionSetting("Server=a,b;Port=99;Uid=me;Pwd=secret;Database=db;Connect Timeout=3;Pooling=true;MaxPoolSize=2;Pool IdleTime=9;ConnectionLifetime=7;SslMode=2");
            Assert.Equal("a,b", settings.Host);
            // Host keeps the whole comma list as written, while HostArray splits it at the commas.
            Assert.Equal(new[] { "a", "b" }, settings.HostArray);
            Assert.Equal(99, settings.Port);
            Assert.Equal("me", settings.UserID);
            Assert.Equal("secret", settings.Password);
            Assert.Equal("db", settings.DbName);
            Assert.Equal(3, settings.ConnectionTimeout);
            Assert.True(settings.Pooling);
            Assert.Equal(2, settings.MaxPoolSize);
            Assert.Equal(9, settings.PoolIdleTime);
            Assert.Equal(7, settings.ConnectionIdleTime);
            Assert.Equal(TCP_SslMode.Required, settings.SslMode);

            // SslMode and SslProtocol also accept enum names.
            var named = new TCP_ConnectionSetting("Host=h;SslMode=VerifyCA;SslProtocol=Tls12");
            Assert.Equal(TCP_SslMode.VerifyCA, named.SslMode);
            Assert.Equal(SslProtocols.Tls12, named.EnabledSslProtocols);
        }

        [Fact]
        public void HostEndPointsAreSeenWholeByThreadsReadingThemAtOnce()
        {
            // Each round builds a fresh setting, so four parallel tasks race to compute
            // HostEndPoints for the first time, and each must see the same count as a later read.
            for (int round = 0; round < 50; round++)
            {
                var settings = new TCP_ConnectionSetting("Host=127.0.0.1,localhost;Port=1");
                var counts = new int[4];
                System.Threading.Tasks.Parallel.For(0, counts.Length, i => counts[i] = settings.HostEndPoints.Count);
                Assert.All(counts, count => Assert.Equal(settings.HostEndPoints.Count, count));
            }
        }

        [Fact]
        public void DefaultsApplyAppSettingsOverrideThemAndUnknownKeysAreKept()
        {
            var settings = new TCP_ConnectionSetting("Host=h;Flavor=mint");
            // No timeout, pool or SSL keys are given, so the built-in defaults must appear.
            Assert.Equal(15, settings.ConnectionTimeout);
            Assert.Equal(100, settings.MaxPoolSize);
            Assert.False(settings.Pooling);
            Assert.Equal(TCP_SslMode.None, settings.SslMode);
            Assert.Equal(SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, settings.EnabledSslProtocols);
            // net.CommandTimeout in the test's App.config replaces the default of 25.
            Assert.Equal(42, settings.CommandTimeout);
            Assert.Equal("mint", settings.ExtraProperties["Flavor"]);
        }

        [Fact]
        public void CreateCachesOneSettingPerString()
        {
            // Assert.Same needs the very same object, proving that a second Create with an
            // identical string returns the cached instance.
            Assert.Same(TCP_ConnectionSetting.Create("Host=x;Port=1"), TCP_ConnectionSetting.Create("Host=x;Port=1"));
        }
    }
}
