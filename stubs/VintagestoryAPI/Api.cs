// Stand-in for the game's API, not the game: only the members that the mod calls, written from
// its call sites, so that it builds and runs without a game install.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
    }

    public enum EnumAppSide { Server }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
    }

    public interface ILogger
    {
        void Error(string message);
        void Notification(string message);
    }

    public interface IWorldAccessor
    {
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IList<Block> Blocks { get; }
        IBlockAccessor BlockAccessor { get; }
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
    }

    public class EntityPlayer : Entity { }

    public class AssetLocation
    {
        public string Path;
        public AssetLocation(string path) { Path = path; }
    }

    public class Block
    {
        public AssetLocation Code;
        public JsonObject Attributes;

        // The attributes are given as JSON text, as the game reads them from a block's asset.
        public Block(string code, string attributesJson = null)
        {
            Code = new AssetLocation(code);
            if (attributesJson != null) Attributes = new JsonObject(JToken.Parse(attributesJson));
        }
    }

    public enum EnumDamageSource { Internal }

    public enum EnumDamageType { Heal, Injury }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;

        // The block that the position lies in.
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    }

    public class Entity
    {
        // Kept beyond the called members, so that a heal can be seen.
        public float Health = 10f;
        public EntityPos Pos = new EntityPos();
        public bool Alive => Health > 0;

        public void ReceiveDamage(DamageSource source, float amount)
        {
            Health += source.Type == EnumDamageType.Heal ? amount : -amount;
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        public JToken Token { get; }
        public JsonObject(JToken token) { Token = token; }

        // Wraps the very child token, so a write through Token lands in the parent.
        public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);
        public bool KeyExists(string key) => Token is JObject o && o.ContainsKey(key);
    }
}

namespace Vintagestory.API.MathTools
{
    public record BlockPos(int X, int Y, int Z);
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        IServerEventAPI Event { get; }
    }

    public interface IServerEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
    }

    public interface IServerPlayer : IPlayer { }
}

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        // Never a real game's data folder unless one is set.
        public static string DataPath = Path.Combine(Path.GetTempPath(), "VintagestoryData");
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
    }
}
