/*
 * Tests the HealingSprings mod against the in-memory Server. Each test builds a server with one
 * spring block at the origin and a player standing in it, then starts the mod in the game's order.
 * It then drives the clock with RunFor and checks health, the config file, tick listeners, bucket
 * codes and the log.
 */
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Stub;
using Xunit;

namespace HealingSpringsTests
{
    // All tests share the stand-in's static data path, so they stay in one class and run in turn.
    public class HealingSpringsTests
    {
        /// <summary>
        /// The path inside this JSON is what BucketCode reads, and the tests expect the mod to
        /// rewrite its code.
        /// </summary>
        private const string Bucket = "{ \"waterTightContainerProps\": { \"whenFilled\": { \"stack\": { \"code\": \"waterportion\" } } } }";
        private static readonly BlockPos SpringPos = new BlockPos(0, 0, 0);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh server and player.
        /// </summary>
        private readonly Server server = new Server();
        private readonly Block spring = new Block("boilingwater-still-7", Bucket);
        /// <summary>
        /// Standing at 0.5, 0, 0.5, whose AsBlockPos floors back to SpringPos, so the bather is
        /// inside the spring.
        /// </summary>
        private readonly ServerPlayer bather = new ServerPlayer("bather", SpringPos);

        private static string ConfigPath => Path.Combine(GamePaths.ModConfig, "healingsprings.yaml");

        public HealingSpringsTests()
        {
            // Each test gets its own empty data folder, so a config written by one test never
            // reaches another.
            GamePaths.DataPath = Directory.CreateTempSubdirectory().FullName;
            // Blocks[0] stays the soil ground, and the spring comes after it.
            server.Blocks.Add(spring);
            server.Placed[SpringPos] = spring;
            server.Players.Add(bather);
        }

        // The game's order: assets are finalized before the server side starts.
        private void StartMod(string config = null)
        {
            // With no config, no file is written, so the mod meets a first start.
            if (config != null)
            {
                Directory.CreateDirectory(GamePaths.ModConfig);
                File.WriteAllText(ConfigPath, config);
            }
            var mod = new HealingSprings.HealingSprings();
            mod.AssetsFinalize(server);
            mod.StartServerSide(server);
        }

        private static string BucketCode(Block block) => (string)block.Attributes.Token.SelectToken("waterTightContainerProps.whenFilled.stack.code");

        [Fact]
        public void FirstStartWritesDefaultsAndHealsAfterOneFullInterval()
        {
            StartMod();

            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("version: 2", config);
            foreach (string key in new[] { "enabled: true", "heal-amount: 0.1", "heal-interval-seconds: 1.5", "can-pickup: true" }) Assert.Contains(key, config);
            // The expected tick is half the heal interval: 1.5 s gives 750 ms.
            Assert.Equal(750, Assert.Single(server.Listeners).Interval);

            // First seen at the 750 ms tick, so the heal lands at 2250 ms.
            server.RunFor(2249);
            Assert.Equal(10f, bather.Entity.Health);
            server.RunFor(1);
            // Ticks fire at 750, 1500 and 2250 ms, so RunFor(2249) stops just short of the heal.
            // The float sum is compared to 4 places.
            Assert.Equal(10.1f, bather.Entity.Health, 4);
        }

        [Fact]
        public void OldConfigIsUpgradedOnce()
        {
            // A version-1 file with only one key set.
            StartMod("version: 1\nenabled: true\n");

            string[] lines = File.ReadAllLines(ConfigPath);
            Assert.Equal("version: 2", lines[0]);
            // The upgrade is expected to put the new version first and append the missing key
            // last.
            Assert.StartsWith("can-pickup: true", lines.Last());
            Assert.Contains("Notification: [HealingSprings] Config upgraded to version 2", server.Log);

            string upgraded = File.ReadAllText(ConfigPath);
            server.Log.Clear();
            // A second start on the upgraded file must neither rewrite it nor log.
            StartMod();
            Assert.Equal(upgraded, File.ReadAllText(ConfigPath));
            Assert.Empty(server.Log);
        }

        [Theory]
        [InlineData("heal-amount: 0,5", 10.5f, 750, "boilingwaterportion")]
        [InlineData("heal-amount: lots", 10.1f, 750, "boilingwaterportion")]
        [InlineData("enabled: false", 10f, 750, "boilingwaterportion")]
        [InlineData("can-pickup: false", 10.1f, 750, "waterportion")]
        // 0.1 s would give 50 ms ticks; clamped to 100 ms, heals land from 200 ms to 2200 ms.
        [InlineData("heal-interval-seconds: 0.1", 12.1f, 100, "boilingwaterportion")]
        public void SettingsTakeEffect(string setting, float health, int tick, string bucket)
        {
            // Each case sets one key, with no upgrade. "0,5" is expected to read as 0.5, and
            // "lots" to fall back to the 0.1 default.
            StartMod("version: 2\n" + setting + "\n");
            server.RunFor(2250);

            Assert.Equal(health, bather.Entity.Health, 4);
            Assert.Equal(tick, Assert.Single(server.Listeners).Interval);
            Assert.Equal(bucket, BucketCode(spring));
        }

        [Fact]
        public void OnlyLivePlayersStayingInTheSpringAreHealed()
        {
            var dead = new ServerPlayer("dead", SpringPos);
            // A player with 0 health is not Alive and must stay at 0 in the spring.
            dead.Entity.Health = 0f;
            var walker = new ServerPlayer("walker", new BlockPos(3, 0, 0));
            server.Players.Add(dead);
            server.Players.Add(walker);
            StartMod();

            // The bather is seen at 750 ms, out at 2250 ms and back at 3000 ms, which restarts the timer.
            server.RunFor(1500);
            bather.Entity.Pos.X += 5;
            server.RunFor(750);
            bather.Entity.Pos.X -= 5;
            // From 2250 ms this runs to 4499 ms. The ticks at 3000 and 3750 see the bather back,
            // so the heal is due at 4500.
            server.RunFor(2249);
            Assert.Equal(10f, bather.Entity.Health);
            server.RunFor(1);
            Assert.Equal(10.1f, bather.Entity.Health, 4);
            Assert.Equal(0f, dead.Entity.Health);
            Assert.Equal(10f, walker.Entity.Health);
        }

        [Fact]
        public void OnlySpringBlocksWithTheWholePathGetHotWaterBuckets()
        {
            var water = new Block("water-still-7", Bucket);
            // Lacks the stack node. The serialized check below expects it left exactly as given,
            // with no keys added.
            var partial = new Block("boilingwater-flowing-7", "{ \"waterTightContainerProps\": { \"whenFilled\": { } } }");
            server.Blocks.Add(water);
            server.Blocks.Add(partial);
            // A block with no attributes has a null Attributes, and starting must not fail on it.
            server.Blocks.Add(new Block("boilingwater-still-1"));
            StartMod();

            Assert.Equal("boilingwaterportion", BucketCode(spring));
            Assert.Equal("waterportion", BucketCode(water));
            Assert.Equal("{\"waterTightContainerProps\":{\"whenFilled\":{}}}", partial.Attributes.Token.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void UnwritableConfigFolderIsLoggedAndDefaultsApply()
        {
            // A file where the data folder should be makes every config step fail.
            File.WriteAllText(Path.Combine(GamePaths.DataPath, "file"), "");
            // Paths under a file cannot be created, so every config step is expected to fail, with
            // three logged errors.
            GamePaths.DataPath = Path.Combine(GamePaths.DataPath, "file");
            StartMod();

            Assert.Equal(3, server.Log.Count(l => l.StartsWith("Error: [HealingSprings]")));
            Assert.Equal(750, Assert.Single(server.Listeners).Interval);
            server.RunFor(2250);
            Assert.Equal(10.1f, bather.Entity.Health, 4);
        }
    }
}
