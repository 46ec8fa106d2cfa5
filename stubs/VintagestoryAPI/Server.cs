// Stand-in for the game's server, not the game: an in-memory world with blocks, players, a
// logger and a game clock, enough to load a mod and run its lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Stub
{
    public class ServerPlayer : IServerPlayer
    {
        public string PlayerUID { get; }
        public EntityPlayer Entity { get; } = new EntityPlayer();

        public ServerPlayer(string uid, BlockPos pos)
        {
            PlayerUID = uid;
            Entity.Pos.X = pos.X + 0.5;
            Entity.Pos.Y = pos.Y;
            Entity.Pos.Z = pos.Z + 0.5;
        }
    }

    public class TickListener
    {
        public Action<float> Handler;
        public int Interval;
        public long Next;
    }

    public class Server : ICoreServerAPI, IWorldAccessor, IBlockAccessor, ILogger, IServerEventAPI
    {
        // The first block is the ground: any position without a placed block reads as it.
        public IList<Block> Blocks { get; } = new List<Block> { new Block("soil") };
        public Dictionary<BlockPos, Block> Placed = new Dictionary<BlockPos, Block>();
        public List<IPlayer> Players = new List<IPlayer>();
        public List<TickListener> Listeners = new List<TickListener>();
        public List<string> Log = new List<string>();

        public EnumAppSide Side => EnumAppSide.Server;
        public IWorldAccessor World => this;
        public ILogger Logger => this;
        public IServerEventAPI Event => this;
        public IBlockAccessor BlockAccessor => this;
        public long ElapsedMilliseconds { get; private set; }
        public IPlayer[] AllOnlinePlayers => Players.ToArray();

        public Block GetBlock(BlockPos pos) => Placed.TryGetValue(pos, out var block) ? block : Blocks[0];

        public void Error(string message) => Write("Error", message);
        public void Notification(string message) => Write("Notification", message);

        private void Write(string level, string message)
        {
            Log.Add(level + ": " + message);
            Console.WriteLine("[" + level + "] " + message);
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            Listeners.Add(new TickListener { Handler = onGameTick, Interval = millisecondInterval, Next = ElapsedMilliseconds + millisecondInterval });
            return Listeners.Count - 1;
        }

        // Runs the game clock forward, calling each listener every time its interval passes.
        public void RunFor(long ms)
        {
            long end = ElapsedMilliseconds + ms;
            TickListener due;
            while ((due = Listeners.Where(l => l.Next <= end).MinBy(l => l.Next)) != null)
            {
                ElapsedMilliseconds = due.Next;
                due.Next += due.Interval;
                due.Handler(due.Interval / 1000f);
            }
            ElapsedMilliseconds = end;
        }
    }
}
