/*
 * Heals living players on the server while the block at their position has a code path starting
 * with "boilingwater", using settings read from a line-based YAML-like file in the mod config
 * folder. At server start the file is created or upgraded, then loaded, and a tick listener is
 * registered. AssetsFinalize reloads the file and, when pickup is on, rewrites what filled
 * containers receive from those blocks. Each tick compares the players in such water with the
 * previous tick's set, so a player is healed only after staying in for a full interval.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;

namespace HealingSprings
{
    public class HealingSprings : ModSystem
    {
        private bool enabled = true;
        /// <summary>
        /// Passed as the amount to ReceiveDamage with the Heal damage type.
        /// </summary>
        private float healAmount = 0.1f;
        /// <summary>
        /// Held in milliseconds; LoadConfig multiplies the configured seconds by 1000, so 1.5
        /// becomes 1500.
        /// </summary>
        private float healIntervalMs = 1500f;
        private bool canPickup = true;
        /// <summary>
        /// Keyed by PlayerUID and holds World.ElapsedMilliseconds of the player's entry into the
        /// water or of their last heal.
        /// </summary>
        private Dictionary<string, long> playerLastHealedTime = new Dictionary<string, long>();
        /// <summary>
        /// UIDs found in the water on the previous tick; OnServerTick replaces the whole set on
        /// each run.
        /// </summary>
        private HashSet<string> playersInWater = new HashSet<string>();
        
        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);

            string configPath = Path.Combine(GamePaths.ModConfig, "healingsprings.yaml");

            // A failure here is only logged; later reads and writes of the file then fail inside
            // their own try blocks.
            try { Directory.CreateDirectory(GamePaths.ModConfig); }
            catch (Exception e) { api.Logger.Error("[HealingSprings] Creating ModConfig folder failed: " + e.Message); }

            if (!File.Exists(configPath))
            {
                CreateDefaultConfig(api, configPath);
            }
            else
            {
                UpgradeConfig(api, configPath);
            }

            LoadConfig(api, configPath);

            // The tick period is half the heal interval, clamped to 100–1000 ms: 1500 gives 750,
            // 100 gives 100, and 3000 gives 1000. It is computed once, from the values loaded at
            // this point.
            int interval = (int)Math.Clamp(healIntervalMs / 2f, 100f, 1000f);
            api.Event.RegisterGameTickListener((float dt) => OnServerTick(api), interval);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            if (api.Side != EnumAppSide.Server) return;

            string configPath = Path.Combine(GamePaths.ModConfig, "healingsprings.yaml");
            // Reloading here makes canPickup follow the file; if the file is absent, the field
            // keeps its current value.
            if (File.Exists(configPath))
            {
                LoadConfig(api as ICoreServerAPI, configPath);
            }

            if (!canPickup) return;

            foreach (var block in api.World.Blocks)
            {
                // A prefix match, so every block whose path begins with "boilingwater" is
                // included.
                if (block == null || block.Code == null || !block.Code.Path.StartsWith("boilingwater")) continue;
                if (block.Attributes == null) continue;
                
                // The whole key chain is checked first so that the indexers below only read keys
                // that exist.
                if (block.Attributes.KeyExists("waterTightContainerProps") &&
                    block.Attributes["waterTightContainerProps"].KeyExists("whenFilled") &&
                    block.Attributes["waterTightContainerProps"]["whenFilled"].KeyExists("stack") &&
                    block.Attributes["waterTightContainerProps"]["whenFilled"]["stack"].KeyExists("code"))
                {
                    // Replaces, on the block's attribute token, the code of the stack that a
                    // watertight container gets when filled from this block.
                    block.Attributes["waterTightContainerProps"]["whenFilled"]["stack"].Token["code"] = Newtonsoft.Json.Linq.JToken.FromObject("boilingwaterportion");
                }
            }
        }

        private static void CreateDefaultConfig(ICoreServerAPI api, string configPath)
        {
            try
            {
                // The file is written with version 2 and a can-pickup line, so UpgradeConfig
                // leaves it unchanged on later starts.
                string defaultConfig = "version: 2\r\nenabled: true # true/false\r\nheal-amount: 0.1 # Amount to heal. default 0.1 \r\nheal-interval-seconds: 1.5 # How often to heal. default 1.5 - value should not go below 0.2\r\ncan-pickup: true # true/false - toggles wether to pick up hot water with buckets. if false picks up normal water instead (default game behavior)";
                File.WriteAllText(configPath, defaultConfig);
            }
            catch (Exception e)
            {
                api.Logger.Error("[HealingSprings] Creating default config failed: " + e.Message);
            }
        }

        private void UpgradeConfig(ICoreServerAPI api, string configPath)
        {
            try
            {
                var lines = File.ReadAllLines(configPath);
                int version = 0;
                bool hasCanPickup = false;

                foreach (string line in lines)
                {
                    // Splitting at the first colon only lets a value contain colons, and any
                    // trailing "#" comment is cut from the value.
                    if (line.TrimStart().StartsWith("#") || !line.Contains(":")) continue;
                    var parts = line.Split(':', 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Split('#')[0].Trim();
                        // If parsing fails, TryParse sets version to 0.
                        if (key == "version") int.TryParse(value, out version);
                        else if (key == "can-pickup") hasCanPickup = true;
                    }
                }

                // Rewrites the file only when the version is below 2 and can-pickup is missing, so
                // a file that already has can-pickup keeps its version line.
                if (version < 2 && !hasCanPickup)
                {
                    var newLines = new List<string>();
                    bool versionUpdated = false;
                    foreach (var line in lines)
                    {
                        // Only the first version line is replaced; if the file has none, no
                        // version line is added and can-pickup is still appended.
                        if (line.TrimStart().StartsWith("version:") && !versionUpdated)
                        {
                            newLines.Add("version: 2");
                            versionUpdated = true;
                        }
                        else newLines.Add(line);
                    }
                    newLines.Add("can-pickup: true # true/false - toggles wether to pick up hot water with buckets. if false picks up normal water instead (default game behavior)");
                    File.WriteAllLines(configPath, newLines);
                    api.Logger.Notification("[HealingSprings] Config upgraded to version 2");
                }
            }
            catch (Exception e) { api.Logger.Error("[HealingSprings] Config upgrade failed: " + e.Message); }
        }

        private void LoadConfig(ICoreServerAPI api, string configPath)
        {
            try
            {
                var lines = File.ReadAllLines(configPath);
                foreach (string line in lines)
                {
                    if (line.TrimStart().StartsWith("#") || !line.Contains(":")) continue;
                    var parts = line.Split(':', 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Split('#')[0].Trim();

                        // The booleans are true only for a case-insensitive "true". Numbers accept
                        // a comma as the decimal mark, so "1,5" becomes 1500 ms. A number that
                        // fails to parse leaves the previous value, and unknown keys are ignored.
                        if (key == "enabled") enabled = value.ToLower() == "true";
                        else if (key == "heal-amount" && float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float ha)) healAmount = ha;
                        else if (key == "heal-interval-seconds" && float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float hi)) healIntervalMs = hi * 1000f;
                        else if (key == "can-pickup") canPickup = value.ToLower() == "true";
                    }
                }
            }
            catch (Exception e) { api.Logger.Error("[HealingSprings] Config load failed: " + e.Message); }
        }

        private void OnServerTick(ICoreServerAPI sapi)
        {
            if (!enabled) return;

            long now = sapi.World.ElapsedMilliseconds;
            var currentlyInWater = new HashSet<string>();

            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                // Skipped players are not added to currentlyInWater, so dying resets their timer
                // just as leaving the water does.
                if (player is not IServerPlayer serverPlayer || serverPlayer.Entity == null || !serverPlayer.Entity.Alive) continue;

                BlockPos pos = serverPlayer.Entity.Pos.AsBlockPos;
                var block = sapi.World.BlockAccessor.GetBlock(pos);
                
                if (block?.Code != null && block.Code.Path.StartsWith("boilingwater"))
                {
                    string uid = serverPlayer.PlayerUID;
                    currentlyInWater.Add(uid);

                    // On entry the timer starts without healing. With 750 ms ticks and entry at
                    // t=0, the tick at 750 is too early and the tick at 1500 heals and restarts
                    // the timer.
                    if (!playersInWater.Contains(uid)) playerLastHealedTime[uid] = now;
                    else if (now - playerLastHealedTime[uid] >= healIntervalMs)
                    {
                        // Healing goes through the damage system, with an Internal source and the
                        // Heal type.
                        serverPlayer.Entity.ReceiveDamage(new DamageSource { 
                            Source = EnumDamageSource.Internal, 
                            Type = EnumDamageType.Heal 
                        }, healAmount);
                        playerLastHealedTime[uid] = now;
                    }
                }
            }
            // Players not found this tick drop out, so re-entering the water starts a fresh wait.
            playersInWater = currentlyInWater;
        }
    }
}
